/*
 * Runs a worker loop, through BaseSingleThread, that pulls frames for one area ID from a
 * caller-supplied callback and draws each on a DrawArea control placed in a parent container. The
 * loop ends when the callback returns false. With no callback, the routine returns at once. The
 * size, position and visibility setters marshal onto the control's UI thread with Invoke when
 * called from another thread. Getters read the control directly.
 */
namespace Software_Spot_Monitor.Video
{
    using System.Windows.Forms;
    using System;
    using System.Runtime.CompilerServices;
    using AxWMPLib;

    public class DrawThread : BaseSingleThread, IDisposable
    {
        /// <summary>
        /// Has no getter. It is set through the constructor or CallBackRoutine, and stays null with
        /// the parameterless constructor.
        /// </summary>
        DrawThread.CallbackGetBuffer callbackRoutine;
        /// <summary>
        /// Created with each instance and released by Dispose.
        /// </summary>
        public DrawArea drawArea = new DrawArea();
        int drawAreaID;
        Control parentContainer;

        public DrawThread()
        {
        }

        /// <summary>
        /// The parent must be non-null, because the ParentContainer setter adds the draw area to
        /// it.
        /// </summary>
        public DrawThread(int areaID, Control parent, CallbackGetBuffer callback)
        {
            this.DrawAreaID = areaID;
            this.CallBackRoutine = callback;
            this.ParentContainer = parent;
        }

        public CallbackGetBuffer CallBackRoutine
        {
            set
            {
                this.callbackRoutine = value;
            }
        }

        public int DrawAreaID
        {
            get
            {
                return this.drawAreaID;
            }
            set
            {
                this.drawAreaID = value;
            }
        }

        public Control ParentContainer
        {
            get
            {
                return this.parentContainer;
            }
            // Removing the control from the old container first keeps it in one container at a
            // time. Add runs on every call, so the value must be non-null.
            set
            {
                if (this.parentContainer != null)
                {
                    this.parentContainer.Controls.Remove(this.drawArea);
                }
                this.parentContainer = value;
                this.parentContainer.Controls.Add(this.drawArea);
            }
        }

        /// <summary>
        /// When called off the control's thread, Invoke reruns this method on that thread and waits
        /// for it. The return then keeps the height from being set a second time from the wrong
        /// thread.
        /// </summary>
        private void SetHeight(int number)
        {
            if (this.drawArea.InvokeRequired)
            {
                this.drawArea.Invoke(new SetHeightCallback(this.SetHeight), new object[] { number });
                return;
            }
            this.drawArea.Height = number;
        }

        private void SetLeft(int number)
        {
            if (this.drawArea.InvokeRequired)
            {
                this.drawArea.Invoke(new SetLeftCallback(this.SetLeft), new object[] { number });
                return;
            }
            this.drawArea.Left = number;
        }

        private void SetTop(int number)
        {
            if (this.drawArea.InvokeRequired)
            {
                this.drawArea.Invoke(new SetTopCallback(this.SetTop), new object[] { number });
                return;
            }
            this.drawArea.Top = number;
        }

        /// <summary>
        /// Uses the same marshalling pattern as SetHeight. In addition, it calls DrawBlankImage
        /// after every visibility change, whether the area is being shown or hidden.
        /// </summary>
        private void SetVisible(bool state)
        {
            if (this.drawArea.InvokeRequired)
            {
                this.drawArea.Invoke(new SetVisibleCallback(this.SetVisible), new object[] { state });
                return;
            }
            this.drawArea.Visible = state;
            this.drawArea.DrawBlankImage();
        }

        private void SetWidth(int number)
        {
            if (this.drawArea.InvokeRequired)
            {
                this.drawArea.Invoke(new SetWidthCallback(this.SetWidth), new object[] { number });
                return;
            }
            this.drawArea.Width = number;
        }

        /// <summary>
        /// One BufferData instance is reused for every frame, and the callback fills it by ref. The
        /// loop checks no stop condition of its own, so it ends only when the callback returns
        /// false. The data argument is ignored.
        /// </summary>
        protected override void ThreadRoutine(object data)
        {
            if (this.callbackRoutine != null)
            {
                BufferData frame = new BufferData();
                while (this.callbackRoutine(this.DrawAreaID, ref frame))
                {
                    this.drawArea.DrawImage(frame.buffer, frame.bufferSize, frame.width, frame.height, frame.bufferTime, frame.desc);
                }
            }
        }

        public override void Start()
        {
            base.Start();
        }

        public override void Stop()
        {
            base.Stop();
        }

        public void SetRunEvent()
        {
            this.threadEventHandle.Set();
        }

        /// <summary>
        /// Disposes only the draw control. It neither stops the worker nor detaches the control
        /// from its parent.
        /// </summary>
        public void Dispose()
        {
            this.drawArea.Dispose();
        }

        /// <summary>
        /// Should return true when it has filled data with a frame for areaID, and false to end the
        /// drawing loop.
        /// </summary>
        public delegate bool CallbackGetBuffer(int areaID, ref BufferData data);

        private delegate void SetHeightCallback(int number);
        private delegate void SetLeftCallback(int number);
        private delegate void SetTopCallback(int number);
        private delegate void SetVisibleCallback(bool state);
        private delegate void SetWidthCallback(int number);
        /// <summary>
        /// The setter goes through SetWidth to reach the UI thread, while the getter reads the
        /// control without marshalling.
        /// </summary>
        public int Width
        {
            get
            {
                return this.drawArea.Width;
            }
            set
            {
                this.SetWidth(value);
            }
        }

        public int Height
        {
            get
            {
                return this.drawArea.Height;
            }
            set
            {
                this.SetHeight(value);
            }
        }

        public int Left
        {
            get
            {
                return this.drawArea.Left;
            }
            set
            {
                this.SetLeft(value);
            }
        }

        public int Top
        {
            get
            {
                return this.drawArea.Top;
            }
            set
            {
                this.SetTop(value);
            }
        }

        /// <summary>
        /// Setting this property also blanks the area, through SetVisible.
        /// </summary>
        public bool VisibleArea
        {
            get
            {
                return this.drawArea.Visible;
            }
            set
            {
                this.SetVisible(value);
            }
        }
    }
}
