/*
 * Shows a playlist file's title and song titles. The constructor loads the playlist before
 * building the designer layout. The Load handler then fills the label and list box from it, or
 * clears the label and disables the Edit button when loading failed.
 */
using System;
using System.Windows.Forms;

namespace MediaServer.PreviewControls
{
    public partial class PlayList : GenericPreview
    {

        MediaServer.PlayLists.PlayList list;
        gui mainWindow;
        string file = "";
        public PlayList(string playListFile, gui ui):base()
        {
            this.file = playListFile;
            this.mainWindow = ui;
            // A failed load is only logged to the console, so list stays null and PlayList_Load
            // handles that case.
            try
            {
                list = PlayLists.PlayList.FromFile(playListFile);
            }
            catch (Exception except)
            {
                Console.WriteLine(except.Message);
            }
            InitializeComponent();
        }

        private void PlayList_Load(object sender, EventArgs e)
        {
            if (list == null)
            {
                label1.Text = "";
                dialogButton1.Enabled = false;

            }
            else
            {
                label1.Text = list.Title;
                for (int i = 0; i < list.Items.Length; i++)
                {
                    listBox1.Items.Add(list.Items[i].SongTitle);

                }
            }

        }

        private void dialogButton1_Click(object sender, EventArgs e)
        {
            // The button is disabled when list is null, so this hands on only a loaded list with
            // its source path.
            mainWindow.showNewPlayList(list, file);
        }
    }
}
