/*
 * Builds the "/getflash.html" page in memory. When the "file" argument equals "\n\0", it lists
 * every Flash row of the media table, sorted by title, with three quality links back to this page.
 * Otherwise it writes an HTML page embedding the requested file at the chosen quality.
 */
using System;
using System.IO;
using System.Net;
using System.Data;
using PSPMain;

namespace MediaServer.InternalFileCreators.Flash
{
    class GetFlash:InternalPageCreator
    {
        public bool CreatesFile(string file)
        {
            // Lower-casing makes the match case-insensitive, so "/GetFlash.HTML" is also claimed.
            if (file.ToLower() == "/getflash.html") return true;

            return false;
        }

        public Stream CreateFile(ref ClientInfo info)
        {
            if (info.getFileArg("file") == "\n\0")
            {
                HTMLMenu menu = new HTMLMenu("PSP Media Server: Flash", "Select the flash file you want.", info.ClientKind);
                menu.addHeader("Title", "Quality");

                PSPMain.Media.MediaItem mi;
                foreach (DataRow row in MediaLibary.MediaTable.Select("Type ='Flash'", "Title ASC"))
                {
                    mi = PSPMain.Media.MediaItem.getMediaItemFormDataRow(row);

                    // The three links differ only in q=1, 2 or 3, which the branch below maps to
                    // low, medium and high.
                    menu.addRow(mi.Title, "<A HREF=\"http://" + info.IP + "/getflash.html?file=" + mi.getURL(false) + "&q=1\">Low</A>/<A HREF=\"http://" + info.IP + "/getflash.html?file=" + mi.getURL(false) + "&q=2\">Med</A>/<A HREF=\"http://" + info.IP + "/getflash.html?file=" + mi.getURL(false) + "&q=3\">High</A>");
                }

                menu.finish();
                return menu.stream;
            }

            MemoryStream ms = new MemoryStream();

            StreamWriter sw = new StreamWriter(ms);

            int q = 3;

            // A failed parse sets q to 0 and overwrites the 3, so the next line restores high. For
            // example, "abc" becomes 0, then 3, which gives "high". Any other number, such as 5,
            // also falls through to "high".
            int.TryParse(info.getFileArg("q"), out q);

            if (q == 0) q = 3;

            string quality = "high";

            if (q == 2)
            {
                quality = "medium";
            }
            else if (q == 1)
            {
                quality = "low";
            }

            sw.WriteLine("<html>");
            sw.WriteLine("<head><title>PSP Media Server: Flash Viewer</title>");

            sw.WriteLine("<style type=\"text/css\">");
            sw.WriteLine("body { margin: 0px 0px 0px 0px; }");
            sw.WriteLine("</style>");
            sw.WriteLine("</head>");
            sw.WriteLine("<body >");
            sw.WriteLine("<object  width=\"100%\" height=\"100%\" title=\"Snake\">");
            // The URL is HTML-encoded because it is inserted into two attribute values.
            string movie = WebUtility.HtmlEncode("http://" + info.IP + info.getFileArg("file"));
            sw.WriteLine("<param name=\"movie\" value=\"" + movie + "\" />");
            sw.WriteLine("<param name=\"quality\" value=\"" + quality + "\" />");
            sw.WriteLine("<embed src=\"" + movie + "\" quality=\"" + quality + "\" type=\"application/x-shockwave-flash\" width=\"100%\" height=\"100%\"></embed>");
            sw.WriteLine("</object>");
            sw.WriteLine("</body>");
            sw.WriteLine("</html>");

            // Without this flush, the writer's buffered text would not reach ms. The writer is not
            // closed, so ms stays open for the caller.
            sw.Flush();
            
            return ms;
        }

    }
}
