namespace Software_Spot_Monitor.Video
{
    using System.Collections.Generic;
    using System.Windows.Forms;
    using AxWMPLib;

    /// <summary>
    /// Fills a display and divides it into the areas of a layout, numbered from 1. Each area has a
    /// DrawAreaInfo: its live link, its media player and its draw thread, which paints the area's
    /// newest waiting frame. All members may be called off the UI thread.
    /// </summary>
    public class DivDrawArea : Panel
    {
        private const int AreaCount = 16;
        private readonly object bufferLock = new object();
        private DrawAreaInfo[] areas = new DrawAreaInfo[0];
        private BufferData?[] waiting = new BufferData?[0];
        private DivType division = DivType.Div1;

        public enum DivType { Div1, Div4, Div7, Div9, Div10, Div13, Div16 }

        public DivType Division
        {
            get
            {
                return this.division;
            }
            set
            {
                this.division = value;
                List<int[]> cells = Cells(value, out int grid);
                int width = this.Width / grid;
                int height = this.Height / grid;
                for (int i = 0; i < this.areas.Length; i++)
                {
                    DrawThread area = this.areas[i].DrawThread;
                    if (i < cells.Count)
                    {
                        area.Left = cells[i][0] * width;
                        area.Top = cells[i][1] * height;
                        area.Width = cells[i][2] * width;
                        area.Height = cells[i][2] * height;
                    }
                    area.VisibleArea = i < cells.Count;
                }
            }
        }

        /// <summary>
        /// The cells of a layout in area order, each {column, row, span} on a square grid. The 7-,
        /// 10- and 13-area layouts put 2x2 blocks on a 4x4 grid first, then the single cells left
        /// in reading order.
        /// </summary>
        private static List<int[]> Cells(DivType type, out int grid)
        {
            int[] blocks = new int[0];
            switch (type)
            {
                case DivType.Div1: grid = 1; break;
                case DivType.Div4: grid = 2; break;
                case DivType.Div9: grid = 3; break;
                case DivType.Div7: grid = 4; blocks = new int[] { 0, 0, 2, 0, 0, 2 }; break;
                case DivType.Div10: grid = 4; blocks = new int[] { 0, 0, 2, 0 }; break;
                case DivType.Div13: grid = 4; blocks = new int[] { 1, 1 }; break;
                default: grid = 4; break;
            }
            List<int[]> cells = new List<int[]>();
            bool[,] used = new bool[grid, grid];
            for (int b = 0; b < blocks.Length; b += 2)
            {
                cells.Add(new int[] { blocks[b], blocks[b + 1], 2 });
                used[blocks[b], blocks[b + 1]] = used[blocks[b] + 1, blocks[b + 1]] = true;
                used[blocks[b], blocks[b + 1] + 1] = used[blocks[b] + 1, blocks[b + 1] + 1] = true;
            }
            for (int row = 0; row < grid; row++)
            {
                for (int column = 0; column < grid; column++)
                {
                    if (!used[column, row])
                    {
                        cells.Add(new int[] { column, row, 1 });
                    }
                }
            }
            return cells;
        }

        /// <summary>
        /// Makes and starts the areas of the largest layout. Runs on the UI thread.
        /// </summary>
        public void LoadData()
        {
            this.areas = new DrawAreaInfo[AreaCount];
            this.waiting = new BufferData?[AreaCount];
            for (int i = 0; i < AreaCount; i++)
            {
                DrawAreaInfo info = new DrawAreaInfo();
                info.DrawThread = new DrawThread(i + 1, this, this.GetBuffer);
                info.AviPlayer = new AxWindowsMediaPlayer();
                info.AviPlayer.Dock = DockStyle.Fill;
                info.AviPlayer.Visible = false;
                info.DrawThread.drawArea.Controls.Add(info.AviPlayer);
                info.DrawThread.Start();
                this.areas[i] = info;
            }
            this.Division = this.division;
        }

        /// <summary>
        /// Links an area to a camera of a connection; handle 0 detaches it.
        /// </summary>
        public void MapChannelToArea(int area, int apiHandle, int channel)
        {
            DrawAreaInfo info = this.areas[area - 1];
            info.ApiHandle = apiHandle;
            info.Channel = channel;
            this.StopPlayer(info);
        }

        /// <summary>
        /// Hands a frame to every area linked to the camera. Called on the recorder's thread.
        /// </summary>
        public void PushData(int apiHandle, int channel, BufferData data)
        {
            for (int i = 0; i < this.areas.Length; i++)
            {
                if (this.areas[i].IsMappedArea(apiHandle, channel))
                {
                    this.Wait(i, data);
                }
            }
        }

        /// <summary>
        /// Shows a still image in an area. The caller detaches the area first, which stops its
        /// player.
        /// </summary>
        public void PushImageData(int area, BufferData data)
        {
            this.Wait(area - 1, data);
        }

        /// <summary>
        /// Plays a video file in an area instead of its live camera.
        /// </summary>
        public void PlayAVIData(int area, string path, bool loop)
        {
            DrawAreaInfo info = this.areas[area - 1];
            info.Reset();
            this.OnUiThread(delegate
            {
                info.AviPlayer.settings.setMode("loop", loop);
                info.AviPlayer.URL = path;
                info.AviPlayer.Visible = true;
            });
        }

        private void StopPlayer(DrawAreaInfo info)
        {
            this.OnUiThread(delegate
            {
                info.AviPlayer.Ctlcontrols.stop();
                info.AviPlayer.Visible = false;
            });
        }

        private void OnUiThread(MethodInvoker action)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(action);
                return;
            }
            action();
        }

        /// <summary>
        /// Keeps only the newest frame of an area and wakes its draw thread.
        /// </summary>
        private void Wait(int index, BufferData data)
        {
            lock (this.bufferLock)
            {
                this.waiting[index] = data;
            }
            this.areas[index].DrawThread.SetRunEvent();
        }

        private bool GetBuffer(int areaID, ref BufferData data)
        {
            lock (this.bufferLock)
            {
                if (!this.waiting[areaID - 1].HasValue)
                {
                    return false;
                }
                data = this.waiting[areaID - 1].Value;
                this.waiting[areaID - 1] = null;
                return true;
            }
        }

        /// <summary>
        /// Stops the draw threads, so that the process can end.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (DrawAreaInfo info in this.areas)
                {
                    info.DrawThread.Stop();
                }
            }
            base.Dispose(disposing);
        }
    }
}
