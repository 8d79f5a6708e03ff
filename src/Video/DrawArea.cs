namespace Software_Spot_Monitor.Video
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// The panel one area paints in. It keeps its last picture and caption and scales them to the
    /// panel, so a resize repaints them. DrawImage and DrawBlankImage may be called from any thread
    /// and never wait on the UI thread.
    /// </summary>
    public class DrawArea : Panel
    {
        private readonly object pictureLock = new object();
        private Bitmap picture;
        private string caption = "";

        public DrawArea()
        {
            this.BackColor = Color.Black;
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;
        }

        /// <summary>
        /// A raw live frame is width x height pixels of 3 bytes in Format24bppRgb order, rows top
        /// down, and gets desc as its caption. Anything else is an encoded image.
        /// </summary>
        public void DrawImage(byte[] buffer, int bufferSize, int width, int height, DateTime time, string desc)
        {
            Bitmap bitmap;
            string text = "";
            if ((width > 0) && (height > 0) && (bufferSize == width * height * 3))
            {
                bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                for (int row = 0; row < height; row++)
                {
                    Marshal.Copy(buffer, row * width * 3, bits.Scan0 + row * bits.Stride, width * 3);
                }
                bitmap.UnlockBits(bits);
                text = desc ?? "";
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(buffer, 0, bufferSize))
                using (Image image = Image.FromStream(stream))
                {
                    bitmap = new Bitmap(image);
                }
            }
            this.SetPicture(bitmap, text);
        }

        public void DrawBlankImage()
        {
            this.SetPicture(null, "");
        }

        private void SetPicture(Bitmap bitmap, string text)
        {
            lock (this.pictureLock)
            {
                if (this.picture != null)
                {
                    this.picture.Dispose();
                }
                this.picture = bitmap;
                this.caption = text;
            }
            try
            {
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new MethodInvoker(this.Invalidate));
                }
            }
            catch (InvalidOperationException)
            {
                // The panel was disposed meanwhile.
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            lock (this.pictureLock)
            {
                if (this.picture == null)
                {
                    return;
                }
                e.Graphics.DrawImage(this.picture, this.ClientRectangle);
                if (this.caption != "")
                {
                    SizeF size = e.Graphics.MeasureString(this.caption, this.Font);
                    e.Graphics.FillRectangle(Brushes.Black, 0, 0, size.Width + 4, size.Height + 4);
                    e.Graphics.DrawString(this.caption, this.Font, Brushes.White, 2, 2);
                }
            }
        }
    }
}
