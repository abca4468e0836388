/*
 * Serves the /XML/ pages of the media server: RSS 2.0 feeds of the media library and, when a PSP
 * client asks for a large library, an HTML page that splits a feed into channels of 100 items.
 * CreatesFile claims every path under /XML/. CreateFile stores the request's ClientInfo, the path
 * after that prefix and a page number in fields that createHTML and createXML then read, so
 * CreateFile must run first on each request. An .html request either redirects with a 302 to the
 * matching .xml feed or returns a channel menu whose links point at numbered .xml pages. An .xml
 * request returns the feed as a MemoryStream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using PSPMain;
using PSPMain.Media;
using MediaServer;
using ServerSettings = MediaServer.ServerSettings;

namespace MakeXML
{
    public class Make : InternalPageCreator
    {
        /// <summary>
        /// Request being served; CreateFile sets it, and both builders read it and write the
        /// status, redirect location and content type back into it.
        /// </summary>
        private ClientInfo info;

        /// <summary>
        /// Requested name after the "/XML/" prefix, lower-cased; for XML requests CreateFile trims
        /// a leading page segment so only the feed name remains, and createHTML reuses the name to
        /// build its .xml links.
        /// </summary>
        private string file = "";

        /// <summary>
        /// Page number taken from the path: 0 means the whole list, and n from 1 up means items
        /// (n-1)*100 through n*100-1.
        /// </summary>
        private int xmlnum = 0;

        /// <summary>
        /// The prefix match is case-sensitive; CreateFile lower-cases only the part after it.
        /// </summary>
        public bool CreatesFile(string file)
        {
            if (file.StartsWith("/XML/"))
            {//What we need to look for
                return true;
            }
            return false;//Hands off
        }

        public Stream CreateFile(ref ClientInfo info)
        {
            this.info = info;
            // Substring(5) drops the five characters of "/XML/" that CreatesFile matched, so
            // "/XML/2/Music.xml" becomes "2/music.xml".
            this.file = info.File.Substring(5).ToLower();
            // Only these four exact names take the HTML path; any other name goes on to the XML
            // test or ends in null.
            if (file == "music.html" || file == "photo.html" || file == "video.html" || file == "all.html")
            {//Create the publish html...
                RequestType type = RequestType.all;
                switch (file)
                {
                    case "music.html":
                        type = RequestType.music;
                        break;
                    case "photo.html":
                        type = RequestType.photo;
                        break;
                    case "video.html":
                        type = RequestType.video;
                        break;
                    case "all.html":
                        type = RequestType.all;
                        break;
                    default:
                        break;
                }
                return createHTML(type);
            }
            else if (file.EndsWith("music.xml") || file.EndsWith("photo.xml") || file.EndsWith("video.xml") || file.EndsWith("all.xml"))
            {//XML
                // Reads the segment before the first slash as the page number, so "2/music.xml"
                // gives 2; with no slash, Math.Max turns IndexOf's -1 into 0, the empty string
                // fails TryParse, xmlnum becomes 0 and the whole list is served.
                int.TryParse(file.Substring(0, Math.Max(file.IndexOf("/"), 0)), out xmlnum);
                RequestType type = RequestType.all;
                // IndexOf returns -1 when there is no slash, so +1 keeps the whole name; otherwise
                // the page segment is cut off.
                file = file.Substring(file.IndexOf("/") + 1);
                switch (file)
                {
                    case "music.xml":
                        type = RequestType.music;
                        break;
                    case "photo.xml":
                        type = RequestType.photo;
                        break;
                    case "video.xml":
                        type = RequestType.video;
                        break;
                    case "all.xml":
                        type = RequestType.all;
                        break;
                    default:
                        break;
                }//End switch
                return createXML(type);
            }
            // Names other than the eight handled ones yield null.
            return null;
        }

        /// <summary>
        /// Counts the library items that match the type, then either redirects to a single feed or
        /// builds a menu of 100-item channels; only a PSP client with more than 100 items gets the
        /// menu.
        /// </summary>
        private Stream createHTML(RequestType t)
        {
            string pass = "";
            // When a user name or password is set and RSS does not use HTTP authentication, the
            // links carry the credentials as a pass query value that holds the Base64 of
            // "user:password".
            if (GlobalObjects.settings.UserName != "" || GlobalObjects.settings.Password != "")
            {
                if (GlobalObjects.settings.UseHTTPauthenticationForRSS == false)
                {
                    pass = "?pass=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(GlobalObjects.settings.UserName + ":" + GlobalObjects.settings.Password));
                }
            }

            // For the all type, mediaType keeps its Audio default, but the all flag below admits
            // every item that is not a playlist.
            MediaType mediaType = MediaType.Audio;
            bool all = false;
            switch (t)
            {
                case RequestType.all: all = true; break;
                case RequestType.music: mediaType = MediaType.Audio; break;
                case RequestType.photo: mediaType = MediaType.Photo; break;
                case RequestType.video: mediaType = MediaType.Video; break;
            }
            int count = 0;
            foreach (System.Data.DataRow row in info.MediaTable.Rows)
            {
                MediaItem item = MediaItem.getMediaItemFormDataRow(row);
                if (item.Type == mediaType || (all == true && item.Type != MediaType.PlayList))
                {
                    count++;
                }
            }
            
            // Example: a PC with 250 items or a PSP with 80 items is redirected, while a PSP with
            // 250 items gets the menu.
            if (count <= 100 || info.ClientKind != PSPMain.ServerEnum.ClientType.PSP)
            {//Small enough for one channel
                // The page segment of the redirect is 1 for a PSP, so it gets the first 100 items,
                // and 0 for other clients, so createXML sends them the whole list.
                int psp = 0;
                info.StatusCode = PSPMain.ServerEnum.HTTP_Code.http_302;
                if (info.ClientKind == PSPMain.ServerEnum.ClientType.PSP)
                {
                    psp = 1;
                }
                else
                {
                    psp = 0;
                }

                // For example, a PSP asking for music.html is sent to /XML/1/music.xml followed by
                // any pass query.
                info.RedirectLocation = "/XML/" + psp + "/" + file.Replace("html", "xml") + pass;
                // A null body, with the 302 status and RedirectLocation already set on info.
                return null;
            }
            //Make HTML Output to the world
            HTMLMenu menu = new HTMLMenu("PSP Media Server: RSS Channel Selection", "The rss channel was to big for the psp to handle. <BR>So it was broken down into smaller channels.", info.ClientKind);
            menu.addHeader("Channel", "Number of Items");
            // Example: 250 items give Ceiling(2.5) = 3 channels and 250 % 100 = 50 items in the
            // last one; 300 items give 3 channels with a remainder of 0, which the next line turns
            // into 100.
            int number = (int)Math.Ceiling(count / 100.0d);
            int lastcount = count % 100;
            if (lastcount == 0) { lastcount = 100; }
            string title = "";
            if (t == RequestType.music)
            {
                title = GlobalObjects.settings.RSS_TITLE_MUSIC;
            }
            else if (t == RequestType.photo)
            {
                title = GlobalObjects.settings.RSS_TITLE_PHOTO;
            }
            else if (t == RequestType.video)
            {
                title = GlobalObjects.settings.RSS_TITLE_VIDEO;
            }
            else
            {
                title = GlobalObjects.settings.RSS_TITLE_ALL;
            }

            for (int i = 0; i < number; i++)
            {
                string endTitle = "";
                // The first channel keeps the bare title and later ones get " (2)", " (3)" and so
                // on, the same suffix createXML adds to pages above 1.
                if (i != 0)
                {
                    endTitle = " (" + (i + 1) + ")";
                }
                string itemCount = "";
                if (i == number - 1)
                {
                    itemCount = lastcount.ToString();
                }
                else
                {
                    itemCount = "100";
                }
                // Links are absolute on info.IP and number the pages from 1, which createXML maps
                // to start offsets of 0, 100, 200 and so on.
                menu.addRow("<A HREF=\"http://" + info.IP + "/XML/" + (i + 1) + "/" + file.Replace("html", "xml") + pass + "\">" + title + "" + endTitle + "</a>", itemCount);
            }//End for
            menu.finish();
            return menu.stream;
        }//End crate HTML

        /// <summary>
        /// Writes an RSS 2.0 channel to a MemoryStream: it picks the title, row filter and icon by
        /// type, sorts or shuffles the rows, cuts out the 100-row page that xmlnum selects, and
        /// writes one item with a link and an enclosure for each row.
        /// </summary>
        private Stream createXML(RequestType t)
        {
            string pass = "";
            if (GlobalObjects.settings.UserName != "" || GlobalObjects.settings.Password != "")
            {
                if (GlobalObjects.settings.UseHTTPauthenticationForRSS == false)
                {
                    pass = "?pass=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(GlobalObjects.settings.UserName + ":" + GlobalObjects.settings.Password));
                }
            }
            MemoryStream xml = new MemoryStream();
            // The StreamWriter buffers its output, so nothing reaches the MemoryStream until the
            // Flush after the closing tag.
            StreamWriter s = new StreamWriter(xml);
            s.WriteLine("<rss version=\"2.0\">");
            s.WriteLine("\t<channel>");
            string nav = "";
            // Pages 0 and 1 both keep the bare title, matching the first channel in the menu.
            if (xmlnum > 1)
            {
                nav = " (" + xmlnum + ")";
            }
            System.Data.DataRow[] rows = null;
            string img = "";
            // Title ASC is also the base order in random mode, which then shuffles the sorted
            // rows.
            string order = "Title ASC";
            if (GlobalObjects.settings.RSSMode == ServerSettings.Settings.RSSSortMode.title)
            {
                order = "Title ASC";
            }
            else if (GlobalObjects.settings.RSSMode == ServerSettings.Settings.RSSSortMode.album)
            {
                order = "Album ASC";
            }
            else if (GlobalObjects.settings.RSSMode == ServerSettings.Settings.RSSSortMode.artist)
            {
                order = "Artist ASC";
            }

            switch (t)
            {
                case RequestType.music:
                    s.WriteLine("\t\t<title>" + GlobalObjects.settings.RSS_TITLE_MUSIC + "" + nav + "</title>");
                    // DataTable.Select filters on the text values of the Type column; the all
                    // filter below drops play list and Flash rows.
                    rows = info.MediaTable.Select("Type = 'Music'", order);
                    img = "http://" + info.IP + MediaServer.RSSIcons.Icons.MusicIcon;
                    break;
                case RequestType.photo:
                    s.WriteLine("\t\t<title>" + GlobalObjects.settings.RSS_TITLE_PHOTO + "" + nav + "</title>");
                    rows = info.MediaTable.Select("Type = 'Photo'", order);
                    img = "http://" + info.IP + MediaServer.RSSIcons.Icons.PhotoIcon;
                    break;
                case RequestType.video:
                    s.WriteLine("\t\t<title>" + GlobalObjects.settings.RSS_TITLE_VIDEO + "" + nav + "</title>");
                    rows = info.MediaTable.Select("Type = 'Video'", order);
                    img = "http://" + info.IP + MediaServer.RSSIcons.Icons.VideoIcon;
                    break;
                case RequestType.all:
                    s.WriteLine("\t\t<title>" + GlobalObjects.settings.RSS_TITLE_ALL + "" + nav + "</title>");
                    rows = info.MediaTable.Select("Type <> 'Play List' AND Type <> 'Flash'", order);
                    img = "http://" + info.IP + MediaServer.RSSIcons.Icons.AllIcon;
                    break;
            }
            //Order
            if (GlobalObjects.settings.RSSMode == ServerSettings.Settings.RSSSortMode.random)
            {
                // The seed is year + month + day, so while the table is unchanged every request on
                // the same day shuffles the same way and separate page requests see the same
                // order.
                Random r = new Random(DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day);
                for (int i = 0; i < rows.Length; i++)
                {
                    int ditto = r.Next(rows.Length - 1);
                    var tr = rows[i];
                    rows[i] = rows[ditto];
                    rows[ditto] = tr;
                }//End for.
            }
            //Continue
            s.WriteLine("\t\t<link>http://" + info.IP + "/</link>");
            s.WriteLine("\t\t<description>Your Media</description>");
            s.WriteLine("\t\t<image>");
            s.WriteLine("\t\t\t<url>" + img + "</url>");
            s.WriteLine("\t\t</image>");

            int start = 0;
            int end = rows.Length;
            if (xmlnum > 0)
            {
                // Example: xmlnum 3 over 250 rows gives start 200 and end 250; xmlnum 4 gives
                // start 300, which is past end, so the loop writes no items.
                start = (xmlnum - 1) * 100;
                if (start + 100 < end)
                {
                    end = start + 100;
                }
            }
            // macs starts true for every client except PC, and an rwmac query value of "true" or
            // "false" overrides it; it is passed to getURL and also decides the wma-to-mp3
            // extension below.
            bool macs = true;
            if (info.ClientKind == PSPMain.ServerEnum.ClientType.PC)
            {
                macs = false;
            }
            if (info.getFileArg("rwmac") == "true")
            {
                macs = true;
            }
            else if (info.getFileArg("rwmac") == "false")
            {
                macs = false;
            }

            for (int i = start; i < end; i++)
            {
                MediaItem mp = MediaItem.getMediaItemFormDataRow(rows[i]);
                s.WriteLine("\t\t<item>");
                s.WriteLine("\t\t\t<title>" + makeRSSSafe(mp.Title) + "</title>");

                s.WriteLine("\t\t\t<link>http://" + info.IP + "" + mp.getURL(macs) + "" + pass + "</link>");
                // The description is "author/album", escaped as a whole.
                s.WriteLine("\t\t\t<description>" + makeRSSSafe(mp.Author + "/" + mp.Album, true) + "</description>");
                s.WriteLine("\t\t\t<author>" + makeRSSSafe(mp.Author) + "</author>");
                // Each item is dated i minutes before now, where i is the absolute row index, so
                // items get distinct falling timestamps and page 2 starts 100 minutes back.
                s.WriteLine("\t\t\t<pubDate>" + makepubdate(DateTime.Now.Subtract(new TimeSpan(0, i, 0))) + "</pubDate>");

                //Get Content Type & File Extention
                string mediaKind = "Unkown";
                string ext = "";
                if (mp.Type == MediaType.Audio)
                {
                    mediaKind = "audio";
                }
                else if (mp.Type == MediaType.Photo)
                {
                    mediaKind = "image";
                }
                else if (mp.Type == MediaType.Video)
                {
                    mediaKind = "video";
                }
                //get encolsure type end
                if (mp.FileName.ToLower().EndsWith("wma") && macs != false)
                {
                    ext = "mp3";//Fix For webMAC
                }
                else
                {
                    ext = mp.FileName.ToLower().Substring(mp.FileName.Length - 3);
                }

                string content = mediaKind + "/" + ext;
                // A content type registered for the extension replaces the mediaKind/ext guess.
                MediaServer.ServerSettings.ContentType cti = MediaServer.ServerSettings.ContentType.GetType(ext);
                if (cti != null)
                {
                    content = cti.content_type;
                }
                s.WriteLine("\t\t\t<enclosure url=\"http://" + info.IP + "" + mp.getURL(macs) + "" + pass + "\" type=\"" + content + "\"/>");

                s.WriteLine("\t\t</item>");
            }//End for
            s.WriteLine("\t</channel>");
            s.WriteLine("</rss>");
            s.Flush();

            // This method sets info.ContentType only when no "xml" type is registered; otherwise
            // it leaves the value unchanged.
            if (MediaServer.ServerSettings.ContentType.GetType("xml") == null)
            {
                info.ContentType = "application/xml";//Can not find type
            }

            return xml;
        }//End CreateXML

        /// <summary>
        /// Builds an RFC 822 style pubDate in UTC with a fixed +0000 zone; the name "Tuesday" is
        /// cut to "Tue", and PadLeft(2) followed by Replace turns day 5 into " 5" and then "05",
        /// the same way for hour, minute and second.
        /// </summary>
        internal static string makepubdate(DateTime date)
        {
            date = date.ToUniversalTime();
            string month = "";
            switch (date.Month)
            {
                case 1: month = "Jan"; break;
                case 2: month = "Feb"; break;
                case 3: month = "Mar"; break;
                case 4: month = "Apr"; break;
                case 5: month = "May"; break;
                case 6: month = "Jun"; break;
                case 7: month = "Jul"; break;
                case 8: month = "Aug"; break;
                case 9: month = "Sep"; break;
                case 10: month = "Oct"; break;
                case 11: month = "Nov"; break;
                case 12: month = "Dec"; break;
                default: month = "Jan"; break;
            }
            return date.DayOfWeek.ToString().Substring(0, 3) + ", " + date.Day.ToString().PadLeft(2).Replace(" ", "0") + " " + month + " " + date.Year + " " + date.Hour.ToString().PadLeft(2).Replace(" ", "0") + ":" + date.Minute.ToString().PadLeft(2).Replace(" ", "0") + ":" + date.Second.ToString().PadLeft(2).Replace(" ", "0") + " +0000";
        }

        /// <summary>
        /// Escapes &amp;, &lt; and &gt; as numeric character references; &amp; goes first so the
        /// &amp; of the later references is not escaped again. Quotes are left as they are.
        /// </summary>
        private string makeRSSSafe(string s)
        {
            return s.Replace("&", "&#38;").Replace("<", "&#60;").Replace(">", "&#62;");
        }

        /// <summary>
        /// Either value of useP applies the same three replacements as the one-argument overload.
        /// </summary>
        private string makeRSSSafe(string s, bool useP)
        {
            if (useP == true)
            {
                return s.Replace("&", "&#38;").Replace("<", "&#60;").Replace(">", "&#62;");//Replace & for description fieald...parser on psp does not like &/; fades
            }
            else
            {
                return s.Replace("&", "&#38;").Replace("<", "&#60;").Replace(">", "&#62;");//Format Stuff
            }
        }

    }//End Make Class
}//End MakeXML
