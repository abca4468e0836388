using System;
using System.IO;

namespace MediaServer.PlayLists
{
    /// <summary>
    /// Writes an RSS 2.0 feed in the shape MakeXML.Make writes its feeds.
    /// </summary>
    public class RSSFile
    {
        private MemoryStream mstream = new MemoryStream();
        private StreamWriter s;

        public Stream stream
        {
            get { return mstream; }
        }

        public RSSFile(string title, string link, string description)
            : this(title, link, description, null)
        {
        }

        public RSSFile(string title, string link, string description, string imageUrl)
        {
            // The writer stays open across calls. The constructor writes the channel head, addItem
            // appends items, and the stream holds a complete feed only after finish.
            s = new StreamWriter(mstream);
            s.WriteLine("<rss version=\"2.0\">");
            s.WriteLine("\t<channel>");
            s.WriteLine("\t\t<title>" + makeRSSSafe(title) + "</title>");
            s.WriteLine("\t\t<link>" + link + "</link>");
            s.WriteLine("\t\t<description>" + makeRSSSafe(description) + "</description>");
            if (imageUrl != null)
            {
                s.WriteLine("\t\t<image>");
                s.WriteLine("\t\t\t<url>" + makeRSSSafe(imageUrl) + "</url>");
                s.WriteLine("\t\t</image>");
            }
        }

        public void addItem(string title, string link, string author, DateTime pubDate, string description, string contentType)
        {
            s.WriteLine("\t\t<item>");
            s.WriteLine("\t\t\t<title>" + makeRSSSafe(title) + "</title>");
            s.WriteLine("\t\t\t<link>" + makeRSSSafe(link) + "</link>");
            s.WriteLine("\t\t\t<description>" + makeRSSSafe(description) + "</description>");
            s.WriteLine("\t\t\t<author>" + makeRSSSafe(author) + "</author>");
            s.WriteLine("\t\t\t<pubDate>" + MakeXML.Make.makepubdate(pubDate) + "</pubDate>");
            // The enclosure points at the same address as the item's link.
            s.WriteLine("\t\t\t<enclosure url=\"" + makeRSSSafe(link) + "\" type=\"" + contentType + "\"/>");
            s.WriteLine("\t\t</item>");
        }

        public void finish()
        {
            s.WriteLine("\t</channel>");
            s.WriteLine("</rss>");
            // Without this flush, buffered text never reaches the MemoryStream.
            s.Flush();
        }

        private static string makeRSSSafe(string text)
        {
            // Only ampersands are replaced, with the numeric reference &#38;, so "A & B" becomes
            // "A &#38; B". A null argument throws.
            return text.Replace("&", "&#38;");
        }
    }
}
