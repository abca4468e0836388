/*
 * A sidebar control that manages the RSS channel list on a PSP drive. It loads the CHLIST file
 * under PSP\SYSTEM\RSSCH\CHANNELS into a list box. Playlist rows dragged in from a DataRowView
 * source become channel URLs that point back at this server. Switching drives saves the current
 * file and loads the new one. Every list change rebuilds the list box from rssFile.Items, so the
 * file object, not the list box, holds the channel data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using MediaServer.RSS;
using System.Data;
namespace MediaServer.PSP
{
    public class PSPManager : UserControl
    {
        /// <summary>
        /// Device whose Drive prefix (such as "E:") builds the channel file path; replaced whenever
        /// another drive is picked.
        /// </summary>
        PSPDevice psp;
        /// <summary>
        /// Channel file being edited, or null when none could be loaded; most handlers check it
        /// before touching the list.
        /// </summary>
        private CHLIST_File rssFile;
        private System.ComponentModel.IContainer components;
        private ImageList imageList1;
        private Button button1;
        private ListBox listBox1;
        private PictureBox pictureBox1;
        private ToolTip toolTip1;
        private dialogButton dialogButton1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem deleteToolStripMenuItem;
        private ToolStripMenuItem propertiesToolStripMenuItem;
        private ComboBox comboBox1;
        private ComboBox driveCombo;

        public PSPManager(PSPDevice psp)
        {
            InitializeComponent();
            this.psp = psp;
            try
            {
                // A failure here is swallowed and leaves rssFile null, so the Add button keeps the
                // disabled state set by the designer.
                rssFile = new CHLIST_File(psp.Drive + @"\PSP\SYSTEM\RSSCH\CHANNELS\CHLIST");
            }
            catch { }
            if (rssFile != null)
                dialogButton1.Enabled = true;
        }

        void transferer_FileFinished(object sender, FileFinishedEventArgs e)
        {
            
        }

        private void PSPManager_Load(object sender, EventArgs e)
        {
            if (rssFile != null)
            {
                listBox1.Items.AddRange(rssFile.Items);
            }
            comboBox1.Text = "Local";
            driveCombo.Items.AddRange(Environment.GetLogicalDrives());
            // GetLogicalDrives entries end in a backslash, so the backslash is appended for the
            // text to match an item; picking it runs driveCombo_SelectedIndexChanged.
            if (psp != null)
                driveCombo.Text = psp.Drive + @"\";
        }

        private void treeView1_DragEnter(object sender, DragEventArgs e)
        {
            if (rssFile != null)
            {
                if (e.Data.GetDataPresent(typeof(DataRowView)))
                {
                    PSPMain.Media.MediaItem item = PSPMain.Media.MediaItem.getMediaItemFormDataRow(((DataRowView)e.Data.GetData(typeof(DataRowView))).Row);
                    e.Effect = DragDropEffects.Copy;
                }
            }
        }
        private void treeView1_DragDrop(object sender, DragEventArgs e)
        {
        }
        private delegate int cNodeCallback(TreeNode node);
        private void button1_Click(object sender, EventArgs e)
        {
            this.Dispose();
        }

        private void dialogButton1_Click(object sender, EventArgs e)
        {
            if (rssFile != null)
            {
                // rssFile is passed by ref, so the dialog can replace the field; refreshChannels
                // is the callback that rebuilds the list afterwards.
                new AddOtherRSS(ref rssFile, new AddOtherRSS.CallBack(refreshChannels)).ShowDialog();
  
            }
        }
        private void refreshChannels()
        {
            listBox1.Items.Clear();
            listBox1.Items.AddRange(rssFile.Items);
        }

        /// <summary>
        /// Wired to MouseUp. A right click first selects the item under the pointer, and
        /// IndexFromPoint gives -1 off any item, so the menu only opens over an entry.
        /// </summary>
        private void listBox1_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                listBox1.SelectedIndex = listBox1.IndexFromPoint(e.X, e.Y);
                if (e.Button == MouseButtons.Right && listBox1.SelectedIndex != -1)
                    contextMenuStrip1.Show(listBox1.PointToScreen(new Point(e.X, e.Y)));
            }
        }

        private void propertiesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listBox1.SelectedItem != null)
            {
                CHLIST_Item item = (CHLIST_Item)listBox1.SelectedItem;
                
                // Shows title, URL and description in a one-button dialog owned by the parent
                // control.
                new Dialog(new string[] { "Ok" }, "Properties", "Title: " + item.title + "\r\nURL: " + item.url + "\r\nDescription,\r\n" + item.desc).ShowDialog(this.Parent);
            }
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            rssFile.remove((CHLIST_Item)listBox1.SelectedItem);
            listBox1.Items.Clear();
            listBox1.Items.AddRange(rssFile.Items);
        }

        /// <summary>
        /// Copy is offered only for playlist rows and only while a channel file is loaded;
        /// otherwise the drop is refused.
        /// </summary>
        private void PSPManager_DragEnter(object sender, DragEventArgs e)
        {
            if (rssFile != null)
            {
                if (e.Data.GetDataPresent(typeof(DataRowView)))
                {
                    PSPMain.Media.MediaItem item = PSPMain.Media.MediaItem.getMediaItemFormDataRow(((DataRowView)e.Data.GetData(typeof(DataRowView))).Row);
                    if(item.Type == PSPMain.Media.MediaType.PlayList)
                    e.Effect = DragDropEffects.Copy;
                }
            }
        }

        private void PSPManager_DragDrop(object sender, DragEventArgs e)
        {
            if (rssFile != null)
            {
                if (e.Data.GetDataPresent(typeof(DataRowView)))
                {
                    // Stays empty unless a user name or password is set and HTTP authentication is
                    // off. Then the URL gets Base64 of "user:password", so "a" and "b" give
                    // "&pass=YTpi".
                    string password = "";
                    if (GlobalObjects.settings.UserName != "" ||
                        GlobalObjects.settings.Password != "")
                    {
                        if (!GlobalObjects.settings.UseHTTPauthenticationForRSS)
                        {
                            password = @"&pass=" + Convert.ToBase64String(ASCIIEncoding.UTF8.GetBytes(GlobalObjects.settings.UserName + ":" + GlobalObjects.settings.Password));
                        }
                    }

                    try
                    {
                        PSPMain.Media.MediaItem item = PSPMain.Media.MediaItem.getMediaItemFormDataRow(((DataRowView)e.Data.GetData(typeof(DataRowView))).Row);
                        if (item.Type == PSPMain.Media.MediaType.PlayList)
                        {
                            String address = "";
                            // Local and Remote build the base address from the server's LocalIp or
                            // GateWayIP. Any other text, as typed under Advanced, is used
                            // verbatim, so it must already end with a slash.
                            if (comboBox1.Text == "Local")
                            {
                                address = @"http://" + Program.server.LocalIp  + "/";
                            }
                            else if (comboBox1.Text == "Remote")
                            {
                                address = @"http://" + Program.server.GateWayIP + "/";
                            }
                            else
                            {
                                address = comboBox1.Text;
                            }

                            CHLIST_Item newRssItem = new CHLIST_Item();
                            newRssItem.title = MediaServer.PlayLists.PlayList.FromFile(item.FilePath).Title; 
                            newRssItem.url = address + @"LIST/GetRSS.xml?file="
                                            + PSPMain.Media.MediaItem.makeURLSafeOrNot(item.FileName, true)
                                            + "&c=" + item.CopyNumber
                                            + password;
                            rssFile.addItem(newRssItem);
                            listBox1.Items.Clear();
                            listBox1.Items.AddRange(rssFile.Items);

                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from reading the playlist or adding the item are reported here
                        // instead of ending the drop.
                        MessageBox.Show(ex.Message, "Could not add the channel.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 2 is "Advanced". It makes the box editable and clears it so a custom base
            // address can be typed; the other choices switch back to a fixed list.
            if (comboBox1.SelectedIndex == 2)
            {
                comboBox1.DropDownStyle = ComboBoxStyle.DropDown;
                comboBox1.Text = "";
            }
            else
            {
                comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            }
        }

        private void driveCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Any exception from saving is ignored, including when no file is loaded, so
                // switching drives still goes on.
                rssFile.save();
            }
            catch { }
            rssFile = null;
            listBox1.Items.Clear();
            // TrimEnd turns "E:\" into "E:", which the path below extends with its own leading
            // backslash.
            psp = new PSPDevice(driveCombo.Text.TrimEnd('\\', '/'));
            // Add stays disabled until the new drive's channel file is found and loaded.
            this.dialogButton1.Enabled = false;

            try
            {
                if (System.IO.File.Exists(psp.Drive + @"\PSP\SYSTEM\RSSCH\CHANNELS\CHLIST"))
                {
                    rssFile = new CHLIST_File(psp.Drive + @"\PSP\SYSTEM\RSSCH\CHANNELS\CHLIST");
                    listBox1.Items.AddRange(rssFile.Items);
                    dialogButton1.Enabled = true;
                }
                else
                {
                    MessageBox.Show("Could not find rss file on drive.", "File not found.",MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the child controls and wires their events. Drag events are attached to the
        /// control itself, not the list box, and the Add button starts disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PSPManager));
            this.imageList1 = new ImageList(this.components);
            this.listBox1 = new ListBox();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.deleteToolStripMenuItem = new ToolStripMenuItem();
            this.propertiesToolStripMenuItem = new ToolStripMenuItem();
            this.toolTip1 = new ToolTip(this.components);
            this.pictureBox1 = new PictureBox();
            this.button1 = new Button();
            this.comboBox1 = new ComboBox();
            this.driveCombo = new ComboBox();
            this.dialogButton1 = new dialogButton();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "Music2.png");
            this.imageList1.Images.SetKeyName(1, "Pictures2.png");
            this.imageList1.Images.SetKeyName(2, "Movies2.png");
            this.imageList1.Images.SetKeyName(3, "folder.png");
            this.imageList1.Images.SetKeyName(4, "audio.png");
            this.imageList1.Images.SetKeyName(5, "image2.png");
            this.imageList1.Images.SetKeyName(6, "video.png");
            this.imageList1.Images.SetKeyName(7, "playlist.png");
            // 
            // listBox1
            // 
            this.listBox1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.listBox1.BackColor = Color.FromArgb(192, 204, 216);
            this.listBox1.BorderStyle = BorderStyle.None;
            this.listBox1.FormattingEnabled = true;
            this.listBox1.HorizontalScrollbar = true;
            this.listBox1.Location = new Point(0, 46);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new Size(180, 403);
            this.listBox1.TabIndex = 7;
            this.toolTip1.SetToolTip(this.listBox1, "Drag and Drop Playlists items here.");
            this.listBox1.MouseUp += new MouseEventHandler(this.listBox1_MouseClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
            this.deleteToolStripMenuItem,
            this.propertiesToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(135, 48);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new Size(134, 22);
            this.deleteToolStripMenuItem.Text = "Delete";
            this.deleteToolStripMenuItem.Click += new EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // propertiesToolStripMenuItem
            // 
            this.propertiesToolStripMenuItem.Name = "propertiesToolStripMenuItem";
            this.propertiesToolStripMenuItem.Size = new Size(134, 22);
            this.propertiesToolStripMenuItem.Text = "Properties";
            this.propertiesToolStripMenuItem.Click += new EventHandler(this.propertiesToolStripMenuItem_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackgroundImage = global::MediaServer.Properties.Resources.feed_icon_48x48_copy;
            this.pictureBox1.BackgroundImageLayout = ImageLayout.Stretch;
            this.pictureBox1.Cursor = Cursors.Default;
            this.pictureBox1.InitialImage = global::MediaServer.Properties.Resources.feed_icon_48x48_copy;
            this.pictureBox1.Location = new Point(3, 4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(38, 38);
            this.pictureBox1.TabIndex = 8;
            this.pictureBox1.TabStop = false;
            // 
            // button1
            // 
            this.button1.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.button1.Cursor = Cursors.Arrow;
            this.button1.FlatStyle = FlatStyle.Flat;
            this.button1.ForeColor = Color.DimGray;
            this.button1.Image = global::MediaServer.Properties.Resources.Sample_3_16;
            this.button1.Location = new Point(160, 0);
            this.button1.Name = "button1";
            this.button1.Size = new Size(17, 19);
            this.button1.TabIndex = 6;
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // comboBox1
            // 
            this.comboBox1.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.comboBox1.AutoCompleteCustomSource.AddRange(new string[] {
            "Local",
            "Remote"});
            this.comboBox1.AutoCompleteSource = AutoCompleteSource.CustomSource;
            this.comboBox1.BackColor = Color.FromArgb(192, 204, 216);
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.FlatStyle = FlatStyle.Flat;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "Local",
            "Remote",
            "Advanced"});
            this.comboBox1.Location = new Point(3, 453);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(106, 21);
            this.comboBox1.TabIndex = 11;
            this.comboBox1.SelectedIndexChanged += new EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // driveCombo
            // 
            this.driveCombo.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.driveCombo.AutoCompleteCustomSource.AddRange(new string[] {
            "Local",
            "Remote"});
            this.driveCombo.AutoCompleteSource = AutoCompleteSource.CustomSource;
            this.driveCombo.BackColor = Color.FromArgb(192, 204, 216);
            this.driveCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.driveCombo.FlatStyle = FlatStyle.Flat;
            this.driveCombo.FormattingEnabled = true;
            this.driveCombo.Location = new Point(47, 21);
            this.driveCombo.Name = "driveCombo";
            this.driveCombo.Size = new Size(114, 21);
            this.driveCombo.TabIndex = 12;
            this.driveCombo.SelectedIndexChanged += new EventHandler(this.driveCombo_SelectedIndexChanged);
            // 
            // dialogButton1
            // 
            this.dialogButton1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.dialogButton1.BackColor = Color.Transparent;
            this.dialogButton1.Enabled = false;
            this.dialogButton1.ForeColor = Color.Black;
            this.dialogButton1.Location = new Point(126, 451);
            this.dialogButton1.Name = "dialogButton1";
            this.dialogButton1.Size = new Size(51, 23);
            this.dialogButton1.TabIndex = 10;
            this.dialogButton1.Text = "Add";
            this.dialogButton1.UseVisualStyleBackColor = true;
            this.dialogButton1.Click += new EventHandler(this.dialogButton1_Click);
            // 
            // PSPManager
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.DimGray;
            this.Controls.Add(this.driveCombo);
            this.Controls.Add(this.dialogButton1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.button1);
            this.Name = "PSPManager";
            this.Size = new Size(180, 477);
            this.Load += new EventHandler(this.PSPManager_Load);
            this.DragDrop += new DragEventHandler(this.PSPManager_DragDrop);
            this.DragEnter += new DragEventHandler(this.PSPManager_DragEnter);
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }

    }
}
