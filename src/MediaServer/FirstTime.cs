using System;
using System.Drawing;
using System.Windows.Forms;

namespace MediaServer
{
    /// <summary>
    /// The settings window, shown on the first run: every setting and the port. Save writes
    /// settings.dat, so the first-run window does not show again.
    /// </summary>
    public class FirstTime : Form
    {
        private NumericUpDown port = new NumericUpDown();

        public FirstTime()
        {
            Text = "Media Server Settings";
            ClientSize = new Size(420, 480);
            StartPosition = FormStartPosition.CenterScreen;
            PropertyGrid grid = new PropertyGrid();
            grid.Dock = DockStyle.Fill;
            // The grid edits the shared settings object directly, so each change takes effect and
            // raises ServerStatusChanged at once. Save only applies the port and writes the file.
            grid.SelectedObject = GlobalObjects.settings;
            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 36;
            Label portLabel = new Label();
            portLabel.Text = "Port:";
            portLabel.SetBounds(8, 10, 40, 20);
            port.SetBounds(50, 8, 80, 20);
            port.Maximum = 65535;
            port.Minimum = 1;
            // Maximum and Minimum are set first because a Value outside them throws. The default
            // maximum of 100 would reject a port such as 8080.
            port.Value = GlobalObjects.settings.Port;
            dialogButton save = new dialogButton();
            save.Text = "Save";
            save.Dock = DockStyle.Right;
            save.Click += new EventHandler(save_Click);
            bottom.Controls.AddRange(new Control[] { portLabel, port, save });
            // The Fill grid is added before the Bottom panel so the panel takes its strip first
            // and the grid fills what remains.
            Controls.Add(grid);
            Controls.Add(bottom);
        }

        private void save_Click(object sender, EventArgs e)
        {
            // The server is restarted only when the port actually changed.
            if ((int)port.Value != GlobalObjects.settings.Port)
                GlobalObjects.settings.SetServerPort((int)port.Value, true);
            GlobalObjects.settings.SaveToFile("settings.dat");
            Close();
        }
    }
}
