/*
 * Exercises the desktop side: first-run settings, building the library from a library file and
 * watch folders, play-list preview and editing, saving and reloading the library, iTunes import,
 * and the tray and plug-in menus. Some tests start the whole program as a separate process through
 * ProgramRun and drive its windows with xdotool or HTTP requests; others build the main window in
 * this process and call its handlers by name. MediaLibary, GlobalObjects, Save_Load and
 * Program.server are static and shared, so tests reset them before use or restore them in finally
 * blocks. RecordingPlugin stands in the plug-in list so the tray Exit and the plug-in menu can be
 * checked by the calls it logs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MediaServer.PlayLists;
using MediaServer.WatchFolder;
using Xunit;

namespace MediaServer.Tests
{
    /// <summary>
    /// A plug-in that records what the host calls.
    /// </summary>
    public class RecordingPlugin : PSPMain.IPlugin
    {
        /// <summary>
        /// Appended to on every host call, in order, so tests can compare the exact sequence.
        /// </summary>
        public List<string> Calls = new List<string>();
        public string Name { get { return "Recorder"; } }
        public string author { get { return "Tester"; } }
        public string copyRight { get { return ""; } }
        public string description { get { return ""; } }
        /// <summary>
        /// Shown as "2.5" in the plug-in menu entry "Recorder 2.5 by Tester".
        /// </summary>
        public Version version { get { return new Version(2, 5); } }
        public string ICONPath { get { return ""; } }
        /// <summary>
        /// True, so the plug-in menu entry has a configuration action; the tray test expects
        /// clicking it to call ConfigMenu.
        /// </summary>
        public bool hasConfigMenu { get { return true; } }
        public void Remove() { Calls.Add("Remove"); }
        public void ConfigMenu() { Calls.Add("ConfigMenu"); }
        public void Initialize() { Calls.Add("Initialize"); }
    }

    public class DesktopTests
    {

        [Fact]
        public void FirstRunShowsTheSettingsWindowUntilItIsSaved()
        {
            // Matches only a visible window whose title is exactly "Media Server Settings", thanks
            // to the anchored pattern.
            string search = "search --onlyvisible --name '^Media Server Settings$'";
            using (ProgramRun run = new ProgramRun(null, null))
            {
                Assert.True(Make.WaitFor(() => Make.Run("xdotool", search) == 0), run.Output);
                // Moving the window to the screen corner makes the fixed click point 380,462 land
                // at a known spot in it; the wait for settings.dat that follows checks that the
                // click saved the settings.
                Make.Run("sh", "-c \"xdotool " + search + " windowmove 0 0 && xdotool mousemove 380 462 click 1\"");
                Assert.True(Make.WaitFor(() => File.Exists(run.Path("settings.dat"))), run.Output);
                run.Stop();
                // After a restart with settings.dat present, the settings window must not come
                // back; xdotool search exits non-zero when it finds no window.
                run.Start();
                Thread.Sleep(5000);
                Assert.NotEqual(0, Make.Run("xdotool", search));
            }
        }

        [Fact]
        public void DatabaseBuildReportsProgressAndLoadsTheLibraryFile()
        {
            string dir = Make.Dir();
            string added = Make.Audio(Path.Combine(Make.Dir(), "added.mp3"), "Added", "A", "B");
            Make.Image(Path.Combine(dir, "photo.jpg"), 10, 10);
            // The library file names added.mp3 as an added item and dir as a watch folder of type
            // All.
            string libary = Make.Text(Path.Combine(dir, "Libary.dat"), "PSP_LIBARY\n0\n1\n" + added + "\n0\n1\n" + dir + "\nAll\n");
            List<string> steps = new List<string>();
            Library.Reset(libary);
            // The callback gets (done, total). The total is 2: added.mp3 and photo.jpg. Libary.dat
            // sits in dir too but has no supported extension, so MediaFormats leaves it out.
            gui.BuildDatabase(null, (done, total) => steps.Add(done + "/" + total));
            Assert.Equal(new[] { "1/2", "2/2" }, steps);
            Assert.Equal(new[] { "added.mp3", "photo.jpg" }, Library.Column("Name"));
        }

        [Fact]
        public void WindowListsTheLibraryServerStateAndLog()
        {
            string dir = Make.Dir();
            Make.Audio(Path.Combine(dir, "a.mp3"), "Song A", "Artist", "Album");
            using (Window w = new Window(Make.Text(Path.Combine(dir, "Libary.dat"), Make.LibaryWithFolders(dir))))
            {
                gui g = w.Gui;
                // Only visible columns are compared, in display order.
                DataGridView grid = UI.Field<DataGridView>(g, "libraryGrid");
                Assert.Equal(new[] { "Name", "Artist", "Album", "Type", "Date", "FilePath", "Title" },
                    grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.HeaderText));
                Assert.Equal("Song A", grid.Rows[0].Cells["Title"].Value);
                StatusStrip status = UI.Find<StatusStrip>(g, s => true);
                Assert.Equal(new[] { "Server: " + Program.server.STATUS, "Address: " + Program.server.LocalIp, "Connections: 0" }, status.Items.Cast<ToolStripItem>().Select(i => i.Text));
                GlobalObjects.console.writeLine("a line for the window");
                // The log box takes new console lines only on a timer tick, which is called here
                // directly.
                UI.Call(g, "timer_Tick", null, EventArgs.Empty);
                Assert.Contains("a line for the window", UI.Field<TextBox>(g, "logBox").Text);
            }
        }

        [Fact]
        public void FilesAndWatchFoldersFillTheLibrary()
        {
            string dir = Make.Dir();
            string song = Make.Audio(Path.Combine(dir, "song.mp3"), "Song", "Artist", "Album");
            string photo = Make.Image(Path.Combine(dir, "photo.jpg"), 10, 10);
            Make.Text(Path.Combine(dir, "notes.txt"), "not media");
            // A library file that does not exist gives an empty library with no watch folders.
            Library.Build(Path.Combine(dir, "none.dat"));
            string loose = Make.Audio(Path.Combine(Make.Dir(), "loose.mp3"), "Loose", "Artist", "Album");
            MediaLibary.AddItem(loose, true);
            // Adding the same path twice still leaves one row, and notes.txt is refused because
            // "txt" is in no row of MediaFormats.
            MediaLibary.AddItem(loose, true);
            MediaLibary.AddItem(Path.Combine(dir, "notes.txt"), true);
            MediaLibary.AddItem(Make.Audio(Path.Combine(dir, "s1.mp3"), "By Hand", "Artist", "Album"), true);
            // song.mp3 and photo.jpg are not listed yet because dir is not watched.
            Assert.Equal(new[] { "loose.mp3", "s1.mp3" }, Library.Column("Name"));

            // An Audio folder adds song.mp3 only: jpg belongs to the photo row of MediaFormats,
            // and s1.mp3 is already in the library.
            MediaLibary.FolderManager.addFolder(dir, WatchFolderType.Audio);
            Assert.Equal(new[] { "loose.mp3", "s1.mp3", "song.mp3" }, Library.Column("Name"));
            File.Copy(song, Path.Combine(dir, "copied.mp3"));
            // Files copied in or deleted later reach the library through the folder watch, so the
            // test polls with WaitFor.
            Assert.True(Make.WaitFor(() => Library.Column("Name").Contains("copied.mp3")));
            File.Delete(song);
            Assert.True(Make.WaitFor(() => !Library.Column("Name").Contains("song.mp3")));

            DataRow folder = MediaLibary.FolderManager.Table.Rows[0];
            // Switching the folder to Photo drops its audio file copied.mp3 and adds photo.jpg,
            // while hand-added loose.mp3 and s1.mp3 stay.
            MediaLibary.FolderManager.changeFolder(new changeFolder(MediaLibary.FolderManager.getFolder(folder), WatchFolderType.Photo, folder));
            Assert.Equal(new[] { "loose.mp3", "photo.jpg", "s1.mp3" }, Library.Column("Name"));
            Assert.Equal("Photo", folder["Type"]);

            DataRow row = MediaLibary.MediaTable.Select("Name = 'photo.jpg'")[0];
            // A file removed by hand goes to removedList and stays out even when the folder later
            // switches to All.
            MediaLibary.RemoveItem(ref row, true);
            MediaLibary.FolderManager.changeFolder(new changeFolder(MediaLibary.FolderManager.getFolder(folder), WatchFolderType.All, folder));
            Assert.Equal(new[] { "copied.mp3", "loose.mp3", "s1.mp3" }, Library.Column("Name"));
            Assert.Equal(new object[] { photo }, MediaLibary.removedList.ToArray());
            // Removing the watch folder drops copied.mp3 but keeps the items that were added by
            // hand.
            MediaLibary.FolderManager.removeFolder(folder);
            Assert.Equal(new[] { "loose.mp3", "s1.mp3" }, Library.Column("Name"));
        }

        [Fact]
        public void PlayListPreviewEditorAndNewPlayList()
        {
            string dir = Make.Dir();
            string a = Make.Audio(Path.Combine(dir, "a.mp3"), "Song A", "Artist", "Album");
            string b = Make.Audio(Path.Combine(dir, "b.mp3"), "Song B", "Artist", "Album");
            string list = Make.Text(Path.Combine(dir, "list.m3u"), "#EXTM3U\n#EXTINF,-1,Song A\n" + a + "\n#EXTINF,-1,Song B\n" + b + "\n");
            using (Window w = new Window(Make.Text(Path.Combine(dir, "Libary.dat"), Make.LibaryWithFolders(dir))))
            {
                gui g = w.Gui;

                g.Show();
                // The preview shows the list's file name and the titles from its #EXTINF lines.
                PreviewControls.PlayList preview = new PreviewControls.PlayList(list, g);
                preview.CreateControl();
                Assert.Equal("list.m3u", UI.Field<Label>(preview, "label1").Text);
                Assert.Equal(new object[] { "Song A", "Song B" }, UI.Field<ListBox>(preview, "listBox1").Items.Cast<object>());

                // The editor opened by the button is taken to be the newest open form.
                UI.Call(preview, "dialogButton1_Click", null, EventArgs.Empty);
                Form editor = Application.OpenForms.Cast<Form>().Last();
                UI.Find<TextBox>(editor, t => true).Text = "Renamed";
                UI.Find<ListBox>(editor, l => true).SelectedIndex = 0;
                UI.Find<Button>(editor, x => x.Text == "Remove").PerformClick();
                UI.Find<Button>(editor, x => x.Text == "Save").PerformClick();
                // An m3u file keeps no title, but stays an m3u file.
                Assert.Equal(new[] { b }, PlayList.FromFile(list).Items.Select(i => i.FilePath));

                string created = Path.Combine(dir, "new.mpl");
                PlayList fresh = new PlayList();
                fresh.Title = "Fresh";
                fresh.Items = new PlayListItem[0];
                // A new .mpl list keeps the title typed in the editor, and saving it adds the file
                // to the library and to addedList.
                g.showNewPlayList(fresh, created);
                editor = Application.OpenForms.Cast<Form>().Last();
                UI.Find<TextBox>(editor, t => true).Text = "Renamed";
                UI.Find<Button>(editor, x => x.Text == "Save").PerformClick();
                Assert.Equal("Renamed", PlayList.FromFile(created).Title);
                Assert.Contains("new.mpl", Library.Column("Name"));
                Assert.Contains(created, MediaLibary.addedList.ToArray());
            }

            // Entries relative to the list's folder, with real durations; one whose file is missing is left out.
            string lists = Directory.CreateDirectory(Path.Combine(dir, "lists")).FullName;
            Make.Audio(Path.Combine(lists, "c.mp3"), "Song C", "Artist", "Album");
            // "#EXTINF:215" carries a duration; "c.mp3" resolves against the list's own folder,
            // and the entry for missing.mp3 is dropped.
            PlayList relative = PlayList.FromFile(Make.Text(Path.Combine(lists, "rel.m3u"), "#EXTM3U\n#EXTINF:215,Song C\nc.mp3\n#EXTINF:5,\nmissing.mp3\n"));
            Assert.Equal(new[] { "Song C" }, relative.Items.Select(i => i.SongTitle));
            Assert.True(File.Exists(relative.Items[0].FilePath));
        }

        [Fact]
        public void LibraryFileKeepsItemsTagsListsAndFolders()
        {
            string dir = Make.Dir();
            Make.Audio(Path.Combine(dir, "kept.mp3"), "Kept", "Artist", "Album");
            Make.Image(Path.Combine(dir, "gone.jpg"), 10, 10);
            string added = Make.Audio(Path.Combine(Make.Dir(), "added.mp3"), "Added", "Artist", "Album");
            string libary = Path.Combine(dir, "Libary.dat");
            Library.Folder(dir);
            MediaLibary.AddItem(added, true);
            DataRow gone = MediaLibary.MediaTable.Select("Name = 'gone.jpg'")[0];
            MediaLibary.RemoveItem(ref gone, true);
            Save_Load.LibaryFile = libary;
            Save_Load.Save();
            // Replacing the line "Kept" in the saved file shows, after reload, that titles come
            // from the library file and not from the file's tags.
            File.WriteAllText(libary, File.ReadAllText(libary).Replace("\nKept\n", "\nTitle From The Library File\n"));

            // After reload, the hand-added file is back in the library and the hand-removed
            // gone.jpg stays out, and both lists keep their paths.
            Library.Build(libary);
            Assert.Equal(new[] { "added.mp3", "kept.mp3" }, Library.Column("Name"));
            Assert.Contains("Title From The Library File", Library.Column("Title"));
            Assert.Equal(new object[] { added }, MediaLibary.addedList.ToArray());
            Assert.Equal(new object[] { Path.Combine(dir, "gone.jpg") }, MediaLibary.removedList.ToArray());
            // The folder row holds the path and the type name "All".
            Assert.Equal(new object[] { dir, "All" }, MediaLibary.FolderManager.Table.Rows[0].ItemArray);
        }

        [Fact]
        public void ITunesLibraryJoinsTheLibraryAtStart()
        {
            // HOME points at a fresh folder, so the program finds the iTunes library file under
            // Music/iTunes there.
            string home = Make.Dir("home");
            string song = Make.Audio(Path.Combine(Make.Dir(), "tune.mp3"), "iTunes Song", "Artist", "Album");
            string xml = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "Music", "iTunes")).FullName, "iTunes Music Library.xml");
            // The location is a file URL, with spaces written as %20.
            Make.Text(xml, "<plist><dict>\n\t\t\t<key>Location</key><string>file://localhost" + song.Replace(" ", "%20") + "</string>\n</dict></plist>\n");
            using (ProgramRun run = new ProgramRun(s => s.ImportItunes = true, null, new[] { "HOME", home }))
                Assert.Contains("<title>iTunes Song</title>", run.Get("/XML/0/music.xml").Text);
        }

        [Fact]
        public void WindowHidesToTheTrayAndItsMenusWork()
        {
            string dir = Make.Dir();
            RecordingPlugin plugin = new RecordingPlugin();
            // Replaces the shared plug-in list; the finally block empties it again.
            GlobalObjects.plugins = new[] { new LoadedPlugin(plugin) };
            using (Window w = new Window(Path.Combine(dir, "none.dat")))
            {
                gui g = w.Gui;
                Program.mainGUI = g;
                g.Show();
                // Closing the window hides it instead of ending the program, and Program.showGUI
                // brings it back.
                g.Close();
                Assert.False(g.Visible);
                Program.showGUI();
                Assert.True(g.Visible);

                ToolStripItem[] tray = g.pspTrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray();
                // The tray menu order is Open, Settings, Exit; the code below uses indexes 0 to 2.
                Assert.Equal(new[] { "Open", "Settings", "Exit" }, tray.Select(i => i.Text));
                tray[0].PerformClick();
                Assert.True(g.Visible);

                // The plug-in menu is the second item of the main menu, and each entry shows name,
                // version and author.
                ToolStripMenuItem plugins = (ToolStripMenuItem)g.MainMenuStrip.Items[1];
                Assert.Equal("Recorder 2.5 by Tester", plugins.DropDownItems[0].Text);
                plugins.DropDownItems[0].PerformClick();
                Assert.Equal(new[] { "ConfigMenu" }, plugin.Calls);

                string start = Environment.CurrentDirectory;
                try
                {
                    // settings.dat, Libary.dat and Cache are relative paths, so the working folder
                    // is switched to dir and restored in finally.
                    Environment.CurrentDirectory = dir;
                    // The server runs before Save, so the TcpClient connecting to the new port
                    // shows that saving moved the server; the connection throws if nothing listens
                    // there.
                    Program.server.Start(Make.FreePort());
                    tray[1].PerformClick();
                    FirstTime settings = Application.OpenForms.OfType<FirstTime>().Last();
                    int port = Make.FreePort();
                    UI.Field<NumericUpDown>(settings, "port").Value = port;
                    UI.Find<Button>(settings, b => b.Text == "Save").PerformClick();
                    new System.Net.Sockets.TcpClient("127.0.0.1", port).Close();
                    // Line breaks are normalized by dropping "\r", so the port must appear on a
                    // line of its own either way.
                    Assert.Contains("\n" + port + "\n", File.ReadAllText("settings.dat").Replace("\r", ""));

                    Save_Load.LibaryFile = "Libary.dat";
                    Directory.CreateDirectory("Cache");
                    File.WriteAllText("Cache/old.mp3", "mp3");
                    // With WMAClearCache on, Exit must empty Cache; it must also stop the server,
                    // call the plug-in's Remove and write Libary.dat.
                    GlobalObjects.settings.WMAClearCache = true;
                    tray[2].PerformClick();
                    // Takes up the quit message that Exit posts, which would end the next modal window.
                    Application.DoEvents();
                    Assert.False(Program.server.IsUp);
                    Assert.Equal(new[] { "ConfigMenu", "Remove" }, plugin.Calls);
                    Assert.Empty(Directory.GetFiles("Cache"));
                    Assert.True(File.Exists("Libary.dat"));
                }
                finally
                {
                    // Restores the working folder, the cache setting and the plug-in list shared
                    // with other tests.
                    Environment.CurrentDirectory = start;
                    GlobalObjects.settings.WMAClearCache = false;
                    GlobalObjects.plugins = new LoadedPlugin[0];
                }
            }
        }
    }
}
