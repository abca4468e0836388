/*
 * Exercises the console panel (PSPManager), the channel list file (CHLIST_File) and the
 * add-channel dialog against real folders on disk. ConsoleDrive loop-mounts a small ext2 image, so
 * a console's drive can appear and disappear while the main window is open. Private handlers and
 * controls are reached by name through UI.Call and UI.Field, and timer ticks are called directly
 * instead of waited for. GlobalObjects.settings is shared by all tests, so every test that changes
 * it puts the old value back in a finally block.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using MediaServer.PSP;
using MediaServer.RSS;
using Xunit;

namespace MediaServer.Tests
{
    /// <summary>
    /// A console's drive: a loop-mounted ext2 image, holding an empty channel list unless told not to.
    /// </summary>
    class ConsoleDrive : IDisposable
    {
        /// <summary>
        /// The mount point; the image file sits beside it, named by appending ".img" to this path.
        /// </summary>
        public readonly string Root = Make.Dir("drive");

        public ConsoleDrive(bool withChannelList = true)
        {
            string image = Root + ".img";
            // A zero-filled image of 4 MiB (count 4 times bs 1M), which mkfs.ext2 then formats in
            // place.
            Make.Run("dd", "if=/dev/zero of=" + image + " bs=1M count=4 status=none");
            Make.Run("mkfs.ext2", "-q -F " + image);
            // Only the mount result is asserted: if the mount failed, Root would stay an ordinary
            // folder and later steps would write into it unnoticed.
            Assert.Equal(0, Make.Run("mount", "-o loop " + image + " " + Root));
            // With withChannelList false the drive still has a PSP folder, but no list under it.
            if (withChannelList)
                Channels.Empty(Path.Combine(Root, "PSP"));
            else
                Directory.CreateDirectory(Path.Combine(Root, "PSP"));
        }

        public string ChannelList
        {
            // Computed each time from Root; the file exists only if the drive was built with a
            // channel list.
            get { return Channels.ListIn(Path.Combine(Root, "PSP")); }
        }

        public void Dispose()
        {
            // Lazy unmount detaches the drive even while files on it are open. The result is not
            // checked, so a second call, as when a using block ends after an explicit Dispose,
            // does not fail the test.
            Make.Run("umount", "-l " + Root);
        }
    }

    static class Channels
    {
        public static string ListIn(string psp)
        {
            // For psp "/x/PSP" this gives "/x/PSP/SYSTEM/RSSCH/CHANNELS/CHLIST".
            return Path.Combine(psp, "SYSTEM", "RSSCH", "CHANNELS", "CHLIST");
        }

        /// <summary>
        /// An empty channel list under psp (a console's PSP folder); returns its path.
        /// </summary>
        public static string Empty(string psp)
        {
            string list = ListIn(psp);
            // Creates every missing folder on the way to the list.
            Directory.CreateDirectory(Path.GetDirectoryName(list));
            // These eight bytes read back through CHLIST_File as a list with no items. A file with
            // other leading content makes the constructor throw, as the last test checks.
            File.WriteAllBytes(list, new byte[] { 67, 83, 70, 70, 0, 1, 0, 0 });
            return list;
        }

        /// <summary>
        /// Sets only title, url and desc; the round-trip test shows that copy and imag then read
        /// back as "".
        /// </summary>
        public static CHLIST_Item Item(string title, string url, string desc)
        {
            CHLIST_Item item = new CHLIST_Item();
            item.title = title;
            item.url = url;
            item.desc = desc;
            return item;
        }

        public static string[] Titles(string list)
        {
            // Opens the list again, so the titles come from the file on disk rather than from any
            // object in memory.
            return new CHLIST_File(list).Items.Select(i => i.title).ToArray();
        }
    }

    public class ConsoleTests
    {
        [Fact]
        public void PanelFollowsThePluggedInConsole()
        {
            // The window gets a library file name that the test never creates, so it starts with
            // an empty library.
            string dir = Make.Dir();
            using (ConsoleDrive drive = new ConsoleDrive())
            {
                // The item is written before the window opens, so the panel can only get it by
                // reading the drive.
                new CHLIST_File(drive.ChannelList).addItem(Channels.Item("Saved Channel", "http://feeds/one.xml", ""));
                using (Window w = new Window(Path.Combine(dir, "none.dat")))
                {
                    w.Gui.Show();
                    // Single fails if the window holds no panel or more than one.
                    PSPManager panel = w.Gui.Controls.OfType<PSPManager>().Single();
                    Assert.Equal(new[] { "Saved Channel" }, UI.Field<ListBox>(panel, "listBox1").Items.Cast<object>().Select(i => i.ToString()));

                    // Unmounting removes the drive's PSP folder; calling timer_Tick right away
                    // makes the window check the drives now, and the panel must go.
                    drive.Dispose();
                    UI.Call(w.Gui, "timer_Tick", null, EventArgs.Empty);
                    Assert.Empty(w.Gui.Controls.OfType<PSPManager>());

                    // With the setting off, a plugged-in console must not bring up a panel; the
                    // finally block restores the shared setting even if an assert fails.
                    GlobalObjects.settings.PSPManagerEnabled = false;
                    try
                    {
                        using (new ConsoleDrive())
                        {
                            UI.Call(w.Gui, "timer_Tick", null, EventArgs.Empty);
                            Assert.Empty(w.Gui.Controls.OfType<PSPManager>());
                            // Enabled again with the same drives, it finds the console.
                            GlobalObjects.settings.PSPManagerEnabled = true;
                            // No drive changes between these ticks, so the panel that appears
                            // comes from turning the setting back on.
                            UI.Call(w.Gui, "timer_Tick", null, EventArgs.Empty);
                            Assert.Single(w.Gui.Controls.OfType<PSPManager>());
                        }
                    }
                    finally
                    {
                        GlobalObjects.settings.PSPManagerEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the library row with that Name in a DataObject, as a drag from the library grid
        /// would carry it; Single throws if the name is missing or repeated. The effect starts at
        /// None, so it only becomes Copy if DragEnter accepts the data.
        /// </summary>
        private static DragEventArgs drag(string name)
        {
            DataRowView row = new DataView(MediaLibary.MediaTable).Cast<DataRowView>().Single(r => (string)r["Name"] == name);
            return new DragEventArgs(new DataObject(row), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
        }

        /// <summary>
        /// Returns null when DragEnter refuses the row; otherwise drops it and returns the URL of
        /// the last item in the list, read back from disk.
        /// </summary>
        private static string dropped(PSPManager panel, string list, string name)
        {
            DragEventArgs e = drag(name);
            UI.Call(panel, "PSPManager_DragEnter", panel, e);
            if (e.Effect != DragDropEffects.Copy)
                return null;
            UI.Call(panel, "PSPManager_DragDrop", panel, e);
            return new CHLIST_File(list).Items.Last().url;
        }

        [Fact]
        public void DroppedPlayListBecomesAChannel()
        {
            string dir = Make.Dir();
            string song = Make.Audio(Path.Combine(dir, "a.mp3"), "Song A", "Artist", "Album");
            Make.Text(Path.Combine(dir, "mix.m3u"), "#EXTM3U\n#EXTINF,-1,Song A\n" + song + "\n");
            Library.Folder(dir);
            // The panel is built directly over a plain folder, with no mount needed.
            string psp = Make.Dir("drive");
            string list = Channels.Empty(Path.Combine(psp, "PSP"));
            PSPManager panel = new PSPManager(new PSPDevice(psp));
            panel.CreateControl();

            // An audio file is refused; a play list is accepted and becomes a channel.
            Assert.Null(dropped(panel, list, "a.mp3"));
            // The default address uses the server's local IP, the play list's file name and c=0.
            Assert.Equal("http://" + Program.server.LocalIp + "/LIST/GetRSS.xml?file=mix.m3u&c=0", dropped(panel, list, "mix.m3u"));
            Assert.Equal(new[] { "mix.m3u" }, UI.Field<ListBox>(panel, "listBox1").Items.Cast<object>().Select(i => i.ToString()));

            GlobalObjects.settings.UserName = "user";
            GlobalObjects.settings.Password = "secret";
            try
            {
                // With a user name and password set, the URL also carries pass= followed by the
                // Base64 of "user:secret" in UTF-8.
                Assert.EndsWith("&c=0&pass=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")), dropped(panel, list, "mix.m3u"));
            }
            finally
            {
                GlobalObjects.settings.UserName = "";
                GlobalObjects.settings.Password = "";
            }

            ComboBox address = UI.Field<ComboBox>(panel, "comboBox1");
            // The listener is stopped as soon as the index-1 check is done; the expected URL for
            // that choice is built from this address and the configured port rather than from
            // LocalIp.
            TcpListener echo = Make.PublicAddress("198.51.100.7");
            address.SelectedIndex = 1;
            Assert.Equal("http://198.51.100.7:" + GlobalObjects.settings.Port + "/LIST/GetRSS.xml?file=mix.m3u&c=0", dropped(panel, list, "mix.m3u"));
            echo.Stop();

            // Index 2 takes the address typed into the box; the expected URL shows that its
            // trailing slash does not lead to a doubled slash.
            address.SelectedIndex = 2;
            address.Text = "http://media.box:8080/";
            Assert.Equal("http://media.box:8080/LIST/GetRSS.xml?file=mix.m3u&c=0", dropped(panel, list, "mix.m3u"));
        }

        [Fact]
        public void AddOtherChannelWithItsIconOrRefuseAnEmptyUrl()
        {
            string list = Channels.Empty(Path.Combine(Make.Dir("drive"), "PSP"));
            CHLIST_File file = new CHLIST_File(list);
            int done = 0;
            // The callback counts successful adds, so done shows whether the dialog accepted the
            // channel.
            AddOtherRSS add = new AddOtherRSS(ref file, () => done++);
            UI.Field<TextBox>(add, "title").Text = "News";
            UI.Field<TextBox>(add, "url").Text = "http://news/feed.xml";
            UI.Field<TextBox>(add, "description").Text = "Daily news";
            // A 200 by 100 image; the asserts below expect it to be stored as a 64 by 64 icon.
            UI.Field<TextBox>(add, "icon").Text = Make.Image(Path.Combine(Make.Dir(), "big.png"), 200, 100);
            UI.Call(add, "add_Click", null, EventArgs.Empty);

            Assert.Equal(1, done);
            CHLIST_Item item = new CHLIST_File(list).Items.Single();
            Assert.Equal(new[] { "News", "http://news/feed.xml", "Daily news" }, new[] { item.title, item.url, item.desc });
            // imag holds a file name relative to the list's folder.
            using (Image icon = Image.FromFile(Path.Combine(Path.GetDirectoryName(list), item.imag)))
                Assert.Equal(new Size(64, 64), icon.Size);

            AddOtherRSS empty = new AddOtherRSS(ref file, () => done++);
            UI.Field<TextBox>(empty, "title").Text = "No address";
            // A title with no URL makes the dialog show a message containing "No URL"; the
            // callback is not run and the list keeps only the first channel.
            Assert.Contains("No URL", UI.ClosingModals(() => UI.Call(empty, "add_Click", null, EventArgs.Empty)));
            Assert.Equal(1, done);
            Assert.Equal(new[] { "News" }, Channels.Titles(list));
        }

        [Fact]
        public void ChannelPropertiesAndDelete()
        {
            string psp = Make.Dir("drive");
            string list = Channels.Empty(Path.Combine(psp, "PSP"));
            CHLIST_File file = new CHLIST_File(list);
            CHLIST_Item item = Channels.Item("Weather", "http://weather/rss", "Forecasts");
            // addIcon returns the name that goes into imag; the icon file lands beside the list.
            using (Bitmap image = new Bitmap(20, 20))
                item.imag = file.addIcon(image);
            file.addItem(item);
            string icon = Path.Combine(Path.GetDirectoryName(list), item.imag);
            Assert.True(File.Exists(icon));

            PSPManager panel = new PSPManager(new PSPDevice(psp));
            panel.CreateControl();
            // Selects the only channel so that the menu handlers act on it.
            UI.Field<ListBox>(panel, "listBox1").SelectedIndex = 0;
            string shown = UI.ClosingModals(() => UI.Call(panel, "propertiesToolStripMenuItem_Click", null, EventArgs.Empty));
            // The properties text uses "\r\n" breaks and puts the description on its own line
            // after "Description,".
            Assert.Contains("Title: Weather\r\nURL: http://weather/rss\r\nDescription,\r\nForecasts", shown);

            // Deleting removes both the list entry and the channel's icon file.
            UI.Call(panel, "deleteToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.Empty(Channels.Titles(list));
            Assert.False(File.Exists(icon));
        }

        [Fact]
        public void DriveListSwitchesToAnotherConsoleList()
        {
            // The panel starts on this folder, whose list is empty, so any items shown later come
            // from the drive picked in the combo box.
            string home = Make.Dir("drive");
            Channels.Empty(Path.Combine(home, "PSP"));
            using (ConsoleDrive drive = new ConsoleDrive())
            {
                new CHLIST_File(drive.ChannelList).addItem(Channels.Item("On The Drive", "http://d/", ""));
                PSPManager panel = new PSPManager(new PSPDevice(home));
                panel.CreateControl();
                ComboBox drives = UI.Field<ComboBox>(panel, "driveCombo");
                ListBox channels = UI.Field<ListBox>(panel, "listBox1");
                // ClosingModals returns "" because switching to the mounted drive raises no
                // message box.
                Assert.Equal("", UI.ClosingModals(() => drives.SelectedItem = drive.Root));
                Assert.Equal(new[] { "On The Drive" }, channels.Items.Cast<object>().Select(i => i.ToString()));
                // The root folder holds no channel list, so the test expects a "File not found."
                // message and an emptied list box.
                Assert.Contains("File not found.", UI.ClosingModals(() => drives.SelectedItem = "/"));
                Assert.Empty(channels.Items);
            }
        }

        [Fact]
        public void ChannelListFileReadsBackWhatItSaved()
        {
            string list = Channels.Empty(Path.Combine(Make.Dir(), "PSP"));
            CHLIST_File file = new CHLIST_File(list);
            // A non-ASCII title checks that characters outside ASCII survive saving and reading.
            CHLIST_Item first = Channels.Item("Café", "http://one/", "First");
            first.copy = "(c) me";
            first.imag = "1234.png";
            file.addItem(first);
            file.addItem(Channels.Item("Second", "http://two/", ""));
            CHLIST_Item[] read = new CHLIST_File(list).Items;
            // Fields are joined with "|", so the second item's empty desc, copy and imag show as
            // "|||".
            Assert.Equal(new[] { "Café|http://one/|First|(c) me|1234.png", "Second|http://two/|||" },
                read.Select(i => string.Join("|", i.title, i.url, i.desc, i.copy, i.imag)));

            string bad = Make.Text(Path.Combine(Make.Dir(), "CHLIST"), "NOPE and more");
            // Assert.Throws needs the exact type, so the constructor must throw Exception itself
            // and not a subclass.
            Assert.Throws<Exception>(() => new CHLIST_File(bad));
        }
    }
}
