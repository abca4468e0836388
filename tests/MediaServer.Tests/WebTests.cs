/*
 * Tests drive a running media server over HTTP and check its pages, feeds and served bytes against
 * files on disk. WebLibrary builds a watch folder of generated songs, photos, a video with its
 * thumbnail, a flash file and a playlist, then starts the program with the file viewer on. xUnit
 * shares that one instance across every test in WebTests, so files written by one test, such as
 * the converted song in Cache, stay visible to the others. Each test sends requests through
 * run.Get. Links found in returned pages are turned back into paths by follow before they are
 * requested.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace MediaServer.Tests
{
    /// <summary>
    /// The program, started on a port of its own, with a library of made media in one watch folder.
    /// </summary>
    public class WebLibrary : IDisposable
    {
        /// <summary>
        /// Media is handed to the program as its library. Other holds files that are only
        /// referenced by absolute path, so those files are served without being library items.
        /// </summary>
        public readonly string Media = Make.Dir("media");
        public readonly string Other = Make.Dir("other");
        public readonly ProgramRun Run;

        public WebLibrary()
        {
            Make.Audio(Path.Combine(Media, "a.mp3"), "Song A", "Artist One", "Album X");
            Make.Audio(Path.Combine(Media, "b.mp3"), "Song B", "Artist Two", "Album Y");
            Make.Audio(Path.Combine(Media, "c.wma"), "Wma Song", "Artist One", "Album Z");
            Make.Image(Path.Combine(Media, "p1.jpg"), 640, 480);
            Make.Image(Path.Combine(Media, "p2.png"), 300, 600);
            Make.Image(Path.Combine(Media, "p3.gif"), 90, 60);
            Make.Image(Path.Combine(Media, "p4.bmp"), 70, 50);
            // Two files share one name in different subfolders, and their sizes differ so their
            // bytes differ. MediaStreamsCopiesAndResizesPhotos expects them at /MEDIA/0/same.jpg
            // and /MEDIA/1/same.jpg.
            Make.Image(Path.Combine(Directory.CreateDirectory(Path.Combine(Media, "one")).FullName, "same.jpg"), 50, 40);
            Make.Image(Path.Combine(Directory.CreateDirectory(Path.Combine(Media, "two")).FullName, "same.jpg"), 60, 30);
            Make.Text(Path.Combine(Media, "v1.mp4"), "video bytes");
            // This image sits beside v1.mp4 with the same base name, and
            // DownloadPagesAndTheSafeVideoName expects it back as that video's icon.
            Make.Image(Path.Combine(Media, "v1.THM"), 80, 60);
            Make.Text(Path.Combine(Media, "movie.swf"), "FWS flash bytes");
            // The playlist has a header, a track count of 2, a title and an icon path in Other.
            // Each of its two tracks has a title and a path after '#'. The second track is a wma,
            // so the test expects it to come back through GetItem as converted audio.
            Make.Text(Path.Combine(Media, "mix.mpl"), "$MEDIA_LIST\n2\n$LIST_TITLE:Mix\n$ICON:" + Make.Image(Path.Combine(Other, "icon.png"), 32, 32) +
                "\n$TRACK:0\n$TITLE:Song A\n#" + Path.Combine(Media, "a.mp3") + "\n$TRACK:1\n$TITLE:Wma Song\n#" + Path.Combine(Media, "c.wma") + "\n");
            string feedImage = Make.Image(Path.Combine(Other, "feed.png"), 20, 20);
            // The settings turn on the file viewer with password "pw" and set the music feed's
            // title and image. The tests check these values later.
            Run = new ProgramRun(s => { s.FileViewerEnabled = true; s.FileVeiwerPassword = "pw"; s.RSS_TITLE_MUSIC = "Test Tunes"; s.RSS_IMAGE_MUSIC = feedImage; },
                Make.LibaryWithFolders(Media));
        }

        public void Dispose()
        {
            Run.Dispose();
        }
    }

    public class WebTests : IClassFixture<WebLibrary>
    {
        private WebLibrary library;
        private ProgramRun run;

        public WebTests(WebLibrary library)
        {
            this.library = library;
            run = library.Run;
        }

        private Response follow(string url)
        {
            return run.Get(url.Replace("&#38;", "&").Replace("http://127.0.0.1:" + run.Port, ""));
        }

        private byte[] media(string name)
        {
            return File.ReadAllBytes(Path.Combine(library.Media, name));
        }

        [Fact]
        public void StartPageAndNotFound()
        {
            Response start = run.Get("/");
            Assert.Equal(200, start.Status);
            Assert.Equal("text/html", start.Header("Content-Type"));
            // Both the start page and the 404 page must match the files under Host exactly.
            Assert.Equal(File.ReadAllText(run.Path("Host/index.html")), start.Text);
            Response missing = run.Get("/nothing");
            Assert.Equal(404, missing.Status);
            Assert.Equal(File.ReadAllText(run.Path("Host/404.html")), missing.Text);
        }

        [Fact]
        public void StaticFileHeadRangeTraversalAndKeepAlive()
        {
            byte[] index = File.ReadAllBytes(run.Path("Host/index.html"));
            Response head = run.Get("/index.html", method: "HEAD");
            Assert.Equal(200, head.Status);
            // HEAD reports the full file length but must send no body.
            Assert.Equal(index.Length.ToString(), head.Header("Content-Length"));
            Assert.Empty(head.Body);

            // The byte range is inclusive, so 10-19 is ten bytes. That matches Skip(10).Take(10)
            // and the total after the slash in Content-Range.
            Response part = run.Get("/index.html", "Range: bytes=10-19\r\n");
            Assert.Equal(206, part.Status);
            Assert.Equal("bytes 10-19/" + index.Length, part.Header("Content-Range"));
            Assert.Equal(index.Skip(10).Take(10).ToArray(), part.Body);

            // A path climbing out of Host to settings.dat must yield Status 0 rather than any HTTP
            // status code.
            Assert.Equal(0, run.Get("/../settings.dat").Status);

            // Both requests go over one socket, so the second response only arrives if the server
            // keeps the connection open after the first.
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect("127.0.0.1", run.Port);
                foreach (string path in new string[] { "/index.html", "/nothing" })
                {
                    socket.Send(Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: x\r\nConnection: Keep-Alive\r\n\r\n"));
                    Response response = readOne(socket);
                    Assert.Equal(path == "/nothing" ? 404 : 200, response.Status);
                }
            }
        }

        /// <summary>
        /// Headers are read one byte at a time until the text ends in two newline characters or
        /// Receive yields nothing. This way no byte of the body is consumed early. The body is then
        /// read as exactly Content-Length bytes, looping because Receive may return fewer. A
        /// response without Content-Length makes int.Parse throw.
        /// </summary>
        private static Response readOne(Socket socket)
        {
            MemoryStream data = new MemoryStream();
            byte[] one = new byte[1];
            while (!Encoding.ASCII.GetString(data.ToArray()).EndsWith("\n\n") && socket.Receive(one) == 1)
                data.WriteByte(one[0]);
            Response response = Http.Parse(data.ToArray());
            byte[] body = new byte[int.Parse(response.Header("Content-Length"))];
            for (int read = 0; read < body.Length; )
                read += socket.Receive(body, read, body.Length - read, SocketFlags.None);
            response.Body = body;
            return response;
        }

        [Fact]
        public void MediaStreamsCopiesAndResizesPhotos()
        {
            Assert.Equal(media("a.mp3"), run.Get("/MEDIA/0/a.mp3").Body);
            byte[][] copies = { run.Get("/MEDIA/0/same.jpg").Body, run.Get("/MEDIA/1/same.jpg").Body };
            // Which folder gets index 0 is not fixed, so both sides are sorted by length before
            // comparing. NotEqual confirms the two responses are the two distinct files.
            Assert.Equal(new[] { media("one/same.jpg"), media("two/same.jpg") }.OrderBy(b => b.Length), copies.OrderBy(b => b.Length));
            Assert.NotEqual(copies[0], copies[1]);

            // s bounds the longest side while keeping the aspect ratio. A 640x480 photo at s=100
            // gives 100x(480*100/640)=100x75, and a 300x600 photo at s=400 gives 200x400.
            using (var thumb = run.Get("/MEDIA/0/p1.jpg?s=100").Image())
                Assert.Equal(new[] { 100, 75 }, new[] { thumb.Width, thumb.Height });
            using (var big = run.Get("/MEDIA/0/p2.png?s=400").Image())
                Assert.Equal(new[] { 200, 400 }, new[] { big.Width, big.Height });
        }

        [Fact]
        public void MusicFeedForABrowserAndItsEnclosures()
        {
            // A browser user agent asking for the HTML page is redirected to the XML feed of
            // folder 0.
            Response redirect = run.Get("/XML/music.html", "User-Agent: Mozilla/5.0 Firefox/120.0\r\n");
            Assert.Equal(302, redirect.Status);
            Assert.Equal("/XML/0/music.xml", redirect.Header("Location"));

            XElement channel = XDocument.Parse(run.Get("/XML/0/music.xml").Text).Root.Element("channel");
            Assert.Equal("Test Tunes", (string)channel.Element("title"));
            // All three songs appear in this order. The wma item's enclosure must still be served
            // as audio/mpeg.
            Assert.Equal(new[] { "Song A", "Song B", "Wma Song" }, channel.Elements("item").Select(i => (string)i.Element("title")));
            foreach (XElement item in channel.Elements("item"))
            {
                Response enclosure = follow((string)item.Element("enclosure").Attribute("url"));
                Assert.Equal(200, enclosure.Status);
                Assert.Equal("audio/mpeg", enclosure.Header("Content-Type"));
            }
            // The channel image resolves to feed.png in Other, outside the library.
            Response image = follow((string)channel.Element("image").Element("url"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(library.Other, "feed.png")), image.Body);
        }

        [Fact]
        public void WmaIsConvertedOnceThenServedFromTheCache()
        {
            Response first = run.Get("/WMA/0/c.mp3");
            Assert.Equal(200, first.Status);
            // The first request converts c.wma and must leave exactly one file in Cache, whose
            // bytes are the response body.
            string cached = Directory.GetFiles(run.Path("Cache")).Single();
            Assert.Equal(File.ReadAllBytes(cached), first.Body);
            DateTime written = File.GetLastWriteTimeUtc(cached);
            Assert.Equal(first.Body, run.Get("/WMA/0/c.mp3").Body);
            // An unchanged write time shows that the second request read the cached file instead
            // of converting again.
            Assert.Equal(written, File.GetLastWriteTimeUtc(cached));
            // An ffprobe exit code of 0 shows the cached file parses as media.
            Assert.Equal(0, Make.Run("sh", "-c \"ffprobe -v error " + cached + "\""));
        }

        [Fact]
        public void PlayListMenuFeedItemsIconAndAutoLists()
        {
            string menu = run.Get("/LIST/").Text;
            // The menu row links to the playlist's feed and shows its track count of 2.
            Assert.Contains("/LIST/GetRSS.xml?file=mix.mpl&c=0\">Mix</a></td><td>2</td>", menu);

            XElement channel = XDocument.Parse(run.Get("/LIST/GetRSS.xml?file=mix.mpl&c=0").Text).Root.Element("channel");
            Assert.Equal("Mix", (string)channel.Element("title"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(library.Other, "icon.png")), follow((string)channel.Element("image").Element("url")).Body);
            string[] links = channel.Elements("item").Select(i => (string)i.Element("link")).ToArray();
            // The first track links straight to the mp3 bytes. The second goes through
            // GetItem.mp3?item=1 and must equal the output of the WMA conversion route.
            Assert.Equal(media("a.mp3"), follow(links[0]).Body);
            Assert.Contains("GetItem.mp3?item=1", links[1]);
            Assert.Equal(run.Get("/WMA/0/c.mp3").Body, follow(links[1]).Body);

            string artists = run.Get("/LIST/getAutoRssMenu.html?by=art").Text;
            // Artist One owns a.mp3 and c.wma, hence the count of 2. Spaces are written as %20 in
            // the link.
            Assert.Contains("Artist%20One&Title=Artist%20One\">Artist One</A></td><td>2</td>", artists);
            Assert.Contains(">Album Y</A></td><td>1</td>", run.Get("/LIST/getAutoRssMenu.html?by=alb").Text);

            // The Advanced link is taken from the menu's own href, with its spaces around '=',
            // rather than built by hand.
            Response advanced = follow(Regex.Match(menu, "href = \"([^\"]*)\">Advanced").Groups[1].Value);
            Assert.Equal(200, advanced.Status);
            foreach (string filter in new[] { "Artist", "Album" })
                Assert.Contains("<form action=\"/LIST/getAutoList.xml\" method=\"get\">" + filter + ": <input name=\"" + filter + "\"> Title: <input name=\"Title\">", advanced.Text);
            // Title sets the channel title of the auto list. Item order is not fixed, so titles
            // are sorted before comparing.
            XElement byArtist = XDocument.Parse(run.Get("/LIST/getAutoList.xml?Artist=Artist+One&Title=My+Mix").Text).Root.Element("channel");
            Assert.Equal("My Mix", (string)byArtist.Element("title"));
            Assert.Equal(new[] { "Song A", "Wma Song" }, byArtist.Elements("item").Select(i => (string)i.Element("title")).OrderBy(t => t));
            XElement byAlbum = XDocument.Parse(run.Get("/LIST/getAutoList.xml?Album=Album+Y&Title=Y").Text).Root.Element("channel");
            Assert.Equal(new[] { "Song B" }, byAlbum.Elements("item").Select(i => (string)i.Element("title")));
        }

        [Fact]
        public void PhotoViewerLinksThumbnailsToScreenSizePhotos()
        {
            string page = run.Get("/photoviewer.html").Text;
            // Each thumbnail at s=100 links to the same photo at s=480.
            Assert.Contains("<A HREF=\"/MEDIA/0/p1.jpg?s=480\"><IMG SRC=\"/MEDIA/0/p1.jpg?s=100\"></A>", page);
            Assert.Contains("/MEDIA/0/p3.gif?s=100", page);
            // Every linked photo must have its longest side between 1 and the s in its URL.
            foreach (Match link in Regex.Matches(page, "(?:HREF|SRC)=\"(/MEDIA/[^\"]*s=(\\d+))\""))
                using (var photo = run.Get(link.Groups[1].Value).Image())
                    Assert.InRange(Math.Max(photo.Width, photo.Height), 1, int.Parse(link.Groups[2].Value));
            // The 640x480 photo at s=480 gives width 480.
            using (var screen = run.Get("/MEDIA/0/p1.jpg?s=480").Image())
                Assert.Equal(480, screen.Width);
            Response background = run.Get("/photoview.jpg");
            Assert.Equal("image/jpeg", background.Header("Content-Type"));
            using (var image = background.Image())
                Assert.True(image.Width > 0);
        }

        [Fact]
        public void FileViewerAsksForThePasswordThenBrowsesAndDownloads()
        {
            // Without a password the viewer only shows a password form. With pw it lists "/" as a
            // drive.
            Assert.Contains("type=\"PASSWORD\"", run.Get("/FILE_VIEWER/view.html").Text);
            Assert.Contains("view.html?path=/&password=pw\">/</a></td><td>Drive", run.Get("/FILE_VIEWER/view.html?password=pw").Text);
            string folder = run.Get("/FILE_VIEWER/view.html?path=" + Uri.EscapeDataString(library.Media) + "&password=pw").Text;
            // The expected download link encodes the full path with
            // MediaItem.makeURLSafeOrNot(..., true) and carries the password.
            string link = "/FILE_VIEWER/GET/a.mp3?path=" + PSPMain.Media.MediaItem.makeURLSafeOrNot(Path.Combine(library.Media, "a.mp3"), true) + "&password=pw";
            Assert.Contains(link + "\">a.mp3</a>", folder);
            Assert.Equal(media("a.mp3"), run.Get(link).Body);
        }

        [Fact]
        public void DownloadPagesAndTheSafeVideoName()
        {
            Assert.Contains("<A HREF=\"/MEDIA/0/a.mp3\">Song A</A></td><td>Artist One/Album X", run.Get("/musicdown.html").Text);
            string videos = run.Get("/videodown.html").Text;
            // Video rows link to an icon route keyed by the video's URL, and that route returns
            // the THM image's bytes.
            Assert.Contains("/SAFEVIDEO/getIcon.jpg?file=/MEDIA/0/v1.mp4\">", videos);
            Assert.Equal(media("v1.THM"), run.Get("/SAFEVIDEO/getIcon.jpg?file=/MEDIA/0/v1.mp4").Body);
            // The safe-name link is cut out of the page from its /SAFEVIDEO/MAQ4 start to the next
            // quote, then requested as is.
            int at = videos.IndexOf("/SAFEVIDEO/MAQ4");
            Response safe = run.Get(videos.Substring(at, videos.IndexOf('"', at) - at));
            Assert.Equal("video/mp4", safe.Header("Content-Type"));
            Assert.Equal(media("v1.mp4"), safe.Body);
        }

        [Fact]
        public void FlashMenuAndPlayer()
        {
            string menu = run.Get("/getflash.html").Text;
            // The menu offers quality levels 1 to 3. Choosing q=2 must embed the file by absolute
            // URL with quality "medium".
            foreach (int q in new[] { 1, 2, 3 })
                Assert.Contains("/getflash.html?file=/MEDIA/0/movie.swf&q=" + q + "\"", menu);
            string player = run.Get("/getflash.html?file=/MEDIA/0/movie.swf&q=2").Text;
            Assert.Contains("<embed src=\"http://127.0.0.1:" + run.Port + "/MEDIA/0/movie.swf\" quality=\"medium\"", player);
        }

        [Fact]
        public void ZuneGetsItsOwnLook()
        {
            // A Zune user agent gets the photo background and no h2 heading, while plain MSIE
            // still gets the h2.
            string zune = run.Get("/musicdown.html", "User-Agent: Mozilla/4.0 (compatible; ZuneHD 4.3; MSIE 6.0)\r\n").Text;
            Assert.Contains("background-image:url(\"../photoview.jpg\")", zune);
            Assert.DoesNotContain("<h2>", zune);
            Assert.Contains("<h2>", run.Get("/musicdown.html", "User-Agent: Mozilla/4.0 (compatible; MSIE 6.0)\r\n").Text);
        }

        [Fact]
        public void FolderWithPasswordFileAsksForItsCredentials()
        {
            // The folder is created under Host while the server runs. Its password.txt holds a
            // user line and a password line.
            string secret = Directory.CreateDirectory(run.Path("Host/secret")).FullName;
            Make.Text(Path.Combine(secret, "page.html"), "hidden");
            Make.Text(Path.Combine(secret, "password.txt"), "user2\npass2\n");
            Response refused = run.Get("/secret/page.html");
            Assert.Equal(401, refused.Status);
            Assert.Equal("Basic realm=\"PSP_Media\"", refused.Header("WWW-Authenticate"));
            // Basic credentials are the base64 of "user2:pass2"; the 401 above must name the
            // PSP_Media realm.
            Response allowed = run.Get("/secret/page.html", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user2:pass2")) + "\r\n");
            Assert.Equal("hidden", allowed.Text);
        }
    }
}
