/*
 * Tests the server's access rules through a started program, and the feed, WMA, file viewer and
 * settings code called in process. AccessTests drive a ProgramRun over HTTP and bind the client
 * socket to other loopback addresses to act as other machines. ServerRuleTests build a one-folder
 * library with Library.Folder and call the page makers directly with a ClientInfo from request.
 * The library and GlobalObjects.settings are static and shared, so tests that change a setting set
 * it back at the end, and the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using MediaServer.ServerSettings;
using PSPMain;
using PSPMain.ServerEnum;
using Xunit;

namespace MediaServer.Tests
{
    public class AccessTests
    {
        [Fact]
        public void BannedAddressesAndCredentials()
        {
            using (ProgramRun run = new ProgramRun(s => { s.BannedIps = new[] { "127.0.0.2" }; s.BlockRomoteConnections = true; s.UserName = "user"; s.Password = "secret"; }, null))
            {
                // Status 0 means Http.Parse found no header end, that is, the connection closed
                // without a response.
                Assert.Equal(0, run.Get("/", from: "127.0.0.2").Status);
                // Not banned, but another address than this machine's, naming this one as Host.
                Assert.Equal(0, run.Get("/", from: "127.0.0.4").Status);
                Response refused = run.Get("/");
                Assert.Equal(401, refused.Status);
                Assert.Equal("Basic realm=\"PSP_Media\"", refused.Header("WWW-Authenticate"));
                string basic = Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret"));
                // The header carries base64 of user:secret; the same text also passes as a pass
                // argument in the query.
                Assert.Equal(200, run.Get("/", "Authorization: Basic " + basic + "\r\n").Status);
                Assert.Equal(401, run.Get("/", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:wrong")) + "\r\n").Status);
                Assert.Equal(200, run.Get("/index.html?pass=" + basic).Status);

                // Without credentials a feed gets 401 and no Location; with them, by header or
                // pass argument, it redirects with 302.
                Response feed = run.Get("/XML/music.html");
                Assert.Equal(401, feed.Status);
                Assert.Null(feed.Header("Location"));
                Assert.Equal(302, run.Get("/XML/music.html", "Authorization: Basic " + basic + "\r\n").Status);
                Assert.Equal(302, run.Get("/XML/music.html?pass=" + basic).Status);
                // Media files ask for credentials too.
                Assert.Equal(401, run.Get("/MEDIA/0/a.mp3").Status);

                // A page reached with pass keeps it in its links, so the Advanced link carries the
                // same argument.
                Assert.Contains("/creatAuto.html?pass=" + basic + "\">Advanced</a>", run.Get("/LIST/?pass=" + basic).Text);
                Assert.Equal(200, run.Get("/creatAuto.html?pass=" + basic).Status);
                // The base64 text can hold characters such as = that have meaning in a query, so
                // it is escaped where it follows other arguments.
                Assert.Equal(200, run.Get("/LIST/getAutoList.xml?Album=x&Title=t&pass=" + Uri.EscapeDataString(basic)).Status);
            }
        }

        [Fact]
        public void AllowModeLetsOnlyListedAddressesIn()
        {
            using (ProgramRun run = new ProgramRun(s => { s.BlockIP = false; s.BannedIps = new[] { "127.0.0.3" }; }, null))
            {
                Assert.Equal(0, run.Get("/").Status);
                Assert.Equal(200, run.Get("/", from: "127.0.0.3").Status);
            }
        }
    }

    public class ServerRuleTests
    {
        /// <summary>
        /// Builds a ClientInfo for file and arguments against the shared media table, with fixed
        /// loopback addresses, starting at status 200.
        /// </summary>
        private static ClientInfo request(string file, string arguments, ClientType client)
        {
            return new ClientInfo("agent", file, arguments, "", "127.0.0.1:80", "127.0.0.1:5000", MediaLibary.MediaTable, HTTP_Code.http_200_OK, client);
        }

        /// <summary>
        /// The page makers give a MemoryStream here; the cast throws for any other stream.
        /// </summary>
        private static string text(Stream stream)
        {
            return Encoding.UTF8.GetString(((MemoryStream)stream).ToArray());
        }

        [Fact]
        public void SettingsFileLoadsBackEveryValue()
        {
            // Many properties are set, so any property that is not saved or not loaded back shows
            // up as a difference.
            Settings saved = new Settings();
            saved.SetServerPort(8123, false);
            saved.BlockIP = false;
            saved.BannedIps = new[] { "10.1.", "10.2." };
            saved.BlockRomoteConnections = true;
            saved.FileVeiwerPassword = "pw";
            saved.FileViewerEnabled = true;
            saved.ImportItunes = true;
            saved.ImportWindowsMediaPlayer = true;
            saved.PSPManagerEnabled = true;
            saved.RSS_IMAGE_MUSIC = "/images/m.png";
            saved.RSS_TITLE_VIDEO = "Clips";
            saved.WMAClearCache = true;
            saved.WMAMaxCache = 7;
            saved.UserName = "u";
            saved.Password = "p";
            saved.UseHTTPauthenticationForRSS = true;
            saved.RSSMode = Settings.RSSSortMode.album;
            string file = Path.Combine(Make.Dir(), "settings.dat");
            saved.SaveToFile(file);

            Settings loaded = new Settings();
            loaded.LoadFromFile(file);
            // Three values are checked by name, then every public property of Settings is compared
            // by reflection, which also covers properties added later.
            Assert.Equal(new object[] { 8123, true, "p" }, new object[] { loaded.Port, loaded.PSPManagerEnabled, loaded.Password });
            foreach (PropertyInfo property in typeof(Settings).GetProperties())
                Assert.Equal(property.GetValue(saved), property.GetValue(loaded));
        }

        [Fact]
        public void ConsoleGetsAChannelMenuOfAHundredItemsEach()
        {
            string dir = Make.Dir();
            // song0 is made once with ffmpeg and copied 100 times, giving 101 tracks with the same
            // tags.
            string song = Make.Audio(Path.Combine(dir, "song0.mp3"), "Song", "Artist", "Album");
            for (int i = 1; i <= 100; i++)
                File.Copy(song, Path.Combine(dir, "song" + i + ".mp3"));
            Library.Folder(dir);

            ClientInfo info = request("/XML/music.html", "", ClientType.PSP);
            string menu = text(new MakeXML.Make().CreateFile(ref info));
            // 101 tracks split into channels of at most 100: channel 1 holds 100 and channel 2 the
            // one left, and the menu shows each count.
            Assert.Contains("/XML/1/music.xml\">My Music</a></td><td>100</td>", menu);
            Assert.Contains("/XML/2/music.xml\">My Music (2)</a></td><td>1</td>", menu);
            foreach (int channel in new[] { 1, 2 })
            {
                info = request("/XML/" + channel + "/music.xml", "", ClientType.PSP);
                // Each channel's feed is parsed as XML and its item elements are counted.
                XElement feed = XDocument.Parse(text(new MakeXML.Make().CreateFile(ref info))).Root.Element("channel");
                Assert.Equal(channel == 1 ? 100 : 1, feed.Elements("item").Count());
            }
        }

        [Fact]
        public void FeedsFollowTheSortMode()
        {
            string dir = Make.Dir();
            // Each tag orders the three files differently, so each sort mode gives its own title
            // list.
            Make.Audio(Path.Combine(dir, "1.mp3"), "C title", "A artist", "B album");
            Make.Audio(Path.Combine(dir, "2.mp3"), "A title", "B artist", "C album");
            Make.Audio(Path.Combine(dir, "3.mp3"), "B title", "C artist", "A album");
            Library.Folder(dir);
            var orders = new[] { Settings.RSSSortMode.title, Settings.RSSSortMode.artist, Settings.RSSSortMode.album }.Select(mode =>
            {
                // RSSMode is read from the shared settings when the feed is made; ToArray below
                // forces the Select to run before the mode is set back.
                GlobalObjects.settings.RSSMode = mode;
                ClientInfo info = request("/XML/0/music.xml", "", ClientType.PC);
                return string.Join(",", XDocument.Parse(text(new MakeXML.Make().CreateFile(ref info))).Descendants("item").Select(i => (string)i.Element("title")));
            }).ToArray();
            GlobalObjects.settings.RSSMode = Settings.RSSSortMode.title;
            // By title the order is A,B,C; by artist A,B,C the titles come C,A,B; by album A,B,C
            // they come B,C,A.
            Assert.Equal(new[] { "A title,B title,C title", "C title,A title,B title", "B title,C title,A title" }, orders);
        }

        [Fact]
        public void WmaCacheIsTrimmedAndABrokenWmaFails()
        {
            string dir = Make.Dir();
            Make.Audio(Path.Combine(dir, "good.wma"), "Good", "Artist", "Album");
            Make.Text(Path.Combine(dir, "broken.wma"), "not a wma");
            Library.Folder(dir);
            // Cache is relative to the working directory; it is emptied so that only files made
            // here are counted.
            if (Directory.Exists("Cache"))
                Directory.Delete("Cache", true);
            Directory.CreateDirectory("Cache");
            // A 2 MiB file from before the conversion; the sleep keeps its write time at least a
            // second older than the converted file's.
            File.WriteAllBytes("Cache/old.mp3", new byte[2 * 1024 * 1024]);
            System.Threading.Thread.Sleep(1100);
            GlobalObjects.settings.WMAMaxCache = 1;

            ClientInfo info = request("/WMA/0/good.mp3", "", ClientType.PSP);
            using (Stream mp3 = new WMAToMP3.WMAToMp3().CreateFile(ref info))
                Assert.True(mp3.Length > 0);
            // Cache names are expected to be a prefix, an underscore and the file name; only
            // good.mp3 remains, so old.mp3 was trimmed.
            Assert.Equal(new[] { "good.mp3" }, Directory.GetFiles("Cache").Select(f => f.Substring(f.IndexOf('_') + 1)));

            info = request("/WMA/0/broken.mp3", "", ClientType.PSP);
            // A file that cannot be converted gives null and sets status 500 on the ClientInfo
            // passed by ref.
            Assert.Null(new WMAToMP3.WMAToMp3().CreateFile(ref info));
            Assert.Equal(HTTP_Code.http_500_InternalError, info.StatusCode);
            // Sets the shared cache limit to 20 for the tests that follow.
            GlobalObjects.settings.WMAMaxCache = 20;
        }

        [Fact]
        public void AddressChangesAreReported()
        {
            Server.Server server = new Server.Server();
            var seen = new System.Collections.Generic.List<string>();
            // Each event is recorded as the gateway flag, the old address and the new one.
            server.IPChanged += (sender, e) => seen.Add(e.WasGate + " " + e.oldIp + ">" + e.newIp);
            // The first read raises one event from empty to the local address; the second read,
            // unchanged, raises none.
            string local = server.LocalIpNoPort;
            Assert.Equal(local, server.LocalIpNoPort);

            // Points the public address look-up at a local listener that answers once with this
            // address.
            System.Net.Sockets.TcpListener echo = Make.PublicAddress("198.51.100.7");
            Assert.Equal("198.51.100.7", server.GateWayIpNoPort);
            echo.Stop();
            Assert.Equal(new[] { "False >" + local, "True >198.51.100.7" }, seen);
        }

        [Fact]
        public void ArgumentsAreFoundByTheirWholeName()
        {
            // s must not match the tail of pass; only the argument named exactly s gives 100.
            Assert.Equal("100", ClientInfo.getFileArg("pass=abc&s=100", "s"));
        }

        [Fact]
        public void FileViewerSaysWhenItIsDisabled()
        {
            // With the viewer disabled the page says so, and a file request gives null even with a
            // path argument.
            GlobalObjects.settings.FileViewerEnabled = false;
            ClientInfo info = request("/FILE_VIEWER/view.html", "password=", ClientType.PC);
            Assert.Contains("The file viewer is disabled.", text(new File_Viewer.fileViewer().CreateFile(ref info)));
            info = request("/FILE_VIEWER/GET/a.mp3", "path=/etc/hostname", ClientType.PC);
            Assert.Null(new File_Viewer.fileViewer().CreateFile(ref info));
        }
    }
}
