using System.Drawing;
using System.Windows.Forms;

namespace MediaServer
{
    /// <summary>
    /// The splash shown while the program starts: the current step and its progress. Main runs
    /// before the message loop, so setting either one paints the window at once.
    /// </summary>
    public class StartUpForm : Form
    {
        private Label caption = new Label();
        private ProgressBar progress = new ProgressBar();

        public StartUpForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(17, 49, 129);
            ClientSize = new Size(360, 110);
            Label title = new Label();
            title.Text = "Media Server";
            title.Font = new Font(Font.FontFamily, 16, FontStyle.Italic);
            title.ForeColor = Color.White;
            title.SetBounds(12, 10, 336, 32);
            caption.ForeColor = Color.White;
            caption.SetBounds(12, 50, 336, 20);
            progress.SetBounds(12, 76, 336, 20);
            Controls.AddRange(new Control[] { title, caption, progress });
        }

        public string Caption
        {
            get { return caption.Text; }
            set { caption.Text = value; Application.DoEvents(); }
        }

        /// <summary>
        /// Progress from 0 to 100.
        /// </summary>
        public int Value
        {
            get { return progress.Value; }
            set { progress.Value = value; Application.DoEvents(); }
        }
    }
}
