using System;
using System.Drawing;
using System.Windows.Forms;

namespace MediaServer
{
    /// <summary>
    /// A message with one button per caption; any button closes it.
    /// </summary>
    public class Dialog : Form
    {
        public Dialog(string[] buttons, string title, string text)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Label label = new Label();
            label.AutoSize = true;
            label.MaximumSize = new Size(400, 0);
            label.Location = new Point(12, 12);
            label.Text = text;
            Controls.Add(label);
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Bottom;
            // Right-to-left flow puts the first caption at the right edge.
            panel.FlowDirection = FlowDirection.RightToLeft;
            panel.Height = 34;
            foreach (string caption in buttons)
            {
                dialogButton button = new dialogButton();
                button.Text = caption;
                // No button sets DialogResult, so a caller cannot tell which one was pressed.
                button.Click += delegate { Close(); };
                panel.Controls.Add(button);
            }
            Controls.Add(panel);
            // The width is at least 300; a label at its 400 maximum gives 424. The height adds 24
            // of margin and the 34 of the button strip.
            ClientSize = new Size(Math.Max(300, label.PreferredSize.Width + 24), label.PreferredSize.Height + 24 + panel.Height);
        }
    }
}
