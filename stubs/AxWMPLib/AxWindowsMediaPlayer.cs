// Stand-in for the media player ActiveX control, which cannot be hosted here (no COM or ActiveX).
// A plain control with only the members that DivDrawArea.PlayAVIData calls: it decodes no video
// and shows which file it plays and whether it loops, or that the file is missing.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AxWMPLib
{
    public class AxWindowsMediaPlayer : Control
    {
        private string url = "";
        private bool loop;

        public AxWindowsMediaPlayer()
        {
            this.BackColor = Color.Black;
            this.ForeColor = Color.White;
            this.settings = new PlayerSettings(this);
            this.Ctlcontrols = new PlayerControls(this);
        }

        public PlayerSettings settings { get; }

        public PlayerControls Ctlcontrols { get; }

        /// <summary>
        /// Setting a file starts playing it, an empty string stops.
        /// </summary>
        public string URL
        {
            get { return this.url; }
            set
            {
                this.url = value ?? "";
                this.ShowState();
            }
        }

        private void ShowState()
        {
            if (this.url == "")
            {
                this.Text = "Stopped";
            }
            else if (!File.Exists(this.url))
            {
                this.Text = "File not found: " + this.url;
            }
            else
            {
                this.Text = "Playing " + Path.GetFileName(this.url) + (this.loop ? " (loop)" : " (once)");
            }
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, this.Text, this.Font, this.ClientRectangle, this.ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        public class PlayerSettings
        {
            private readonly AxWindowsMediaPlayer player;

            internal PlayerSettings(AxWindowsMediaPlayer player)
            {
                this.player = player;
            }

            /// <summary>
            /// Only the "loop" mode is kept.
            /// </summary>
            public void setMode(string mode, bool value)
            {
                if (mode == "loop")
                {
                    this.player.loop = value;
                    this.player.ShowState();
                }
            }
        }

        public class PlayerControls
        {
            private readonly AxWindowsMediaPlayer player;

            internal PlayerControls(AxWindowsMediaPlayer player)
            {
                this.player = player;
            }

            public void stop()
            {
                this.player.URL = "";
            }
        }
    }
}
