using System;
using System.Drawing;
using System.Windows.Forms;
using MediaServer.PSP;

namespace MediaServer.RSS
{
    /// <summary>
    /// Adds a channel of any address to the console's channel list: title, URL, description and
    /// an optional icon file.
    /// </summary>
    public class AddOtherRSS : Form
    {
        public delegate void CallBack();

        private CHLIST_File file;
        private CallBack done;
        private TextBox title = new TextBox();
        private TextBox url = new TextBox();
        private TextBox description = new TextBox();
        private TextBox icon = new TextBox();

        public AddOtherRSS(ref CHLIST_File file, CallBack done)
        {
            this.file = file;
            this.done = done;
            Text = "Add RSS Channel";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 150);
            string[] labels = { "Title:", "URL:", "Description:", "Icon file:" };
            TextBox[] boxes = { title, url, description, icon };
            for (int i = 0; i < boxes.Length; i++)
            {
                Label label = new Label();
                label.Text = labels[i];
                label.SetBounds(8, 12 + i * 28, 80, 20);
                // Rows sit 28 pixels apart. The icon box is narrowed to 200 so the Browse button
                // at x 295 fits beside the fourth row (top 10 + 3 × 28 = 94).
                boxes[i].SetBounds(90, 10 + i * 28, i == 3 ? 200 : 280, 20);
                Controls.Add(label);
                Controls.Add(boxes[i]);
            }
            dialogButton browse = new dialogButton();
            browse.Text = "Browse";
            browse.SetBounds(295, 92, 75, 23);
            browse.Click += new EventHandler(browse_Click);
            dialogButton add = new dialogButton();
            add.Text = "Add";
            add.SetBounds(295, 120, 75, 23);
            add.Click += new EventHandler(add_Click);
            Controls.Add(browse);
            Controls.Add(add);
        }

        private void browse_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Images|*.png;*.jpg;*.gif;*.bmp";
            if (dialog.ShowDialog(this) == DialogResult.OK)
                icon.Text = dialog.FileName;
        }

        private void add_Click(object sender, EventArgs e)
        {
            // Only the URL is required; the title and description may be empty.
            if (url.Text.Trim() == "")
            {
                MessageBox.Show(this, "Please enter the URL of the channel.", "No URL", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            CHLIST_Item item = new CHLIST_Item();
            item.title = title.Text;
            item.url = url.Text.Trim();
            item.desc = description.Text;
            if (icon.Text != "")
            {
                // A path that is not a readable image throws here, before addItem, so nothing is
                // added. The bitmap is disposed right after addIcon returns, so addIcon must not
                // keep it.
                using (Bitmap image = new Bitmap(icon.Text))
                    item.imag = file.addIcon(image);
            }
            file.addItem(item);
            // done runs after the item is in the file, so the caller sees it when it refreshes.
            done();
            Close();
        }
    }
}
