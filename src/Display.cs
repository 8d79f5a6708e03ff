namespace Software_Spot_Monitor
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The borderless black window of one display; APIControls sizes it to its screen. Esc ends
    /// the program.
    /// </summary>
    public class Display : Form
    {
        public Display()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.BackColor = Color.Black;
            this.KeyPreview = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Application.Exit();
            }
            base.OnKeyDown(e);
        }
    }
}
