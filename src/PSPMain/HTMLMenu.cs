/*
 * Builds an HTML page into an in-memory stream. The constructor writes the head, styles, page
 * heading and an opened table. addHeader and addRow then append table rows, and finish closes the
 * table and the document, so finish must come last. Every call flushes the writer, so the stream
 * holds everything written so far. Zune clients get a background image, no heading and a fixed
 * 400-wide table instead of 95%.
 */
using System.IO;

using PSPMain;

using MediaServer;

using PSPMain.ServerEnum;

namespace PSPMain{
    public class HTMLMenu
    {
        MemoryStream mstream;
        /// <summary>
        /// Returns the MemoryStream itself, whose position sits at the end of the written data, so
        /// a reader may need to seek to the start first.
        /// </summary>
        public Stream stream
        {
            get
            {

                return mstream;
                
            }
        }

        StreamWriter write;
        PSPMain.ServerEnum.ClientType client;
        /// <summary>
        /// Picks the next row's shade: true gives #303030, false gives #424242.
        /// </summary>
        bool colorToggle = true;

        public HTMLMenu(string title, string text, ClientType client)
        {
            this.client = client;
            mstream = new MemoryStream();
            write = new StreamWriter(mstream);

            write.WriteLine("<html>");
            write.WriteLine("<head>");
            write.WriteLine("<title>" + title + "</title>");
            write.WriteLine("<style type=\"text/css\">");
            write.WriteLine("body");
            write.WriteLine("{");
            write.WriteLine("color: #FFFFFF;");
            write.WriteLine("font-family: Geneva, Helvetica, Arial, \"Times New Roman\", Times, Georgia, Swiss, SunSans-Regular;");
            if (client == ClientType.Zune)
            {
                write.WriteLine("background-image:url(\"../photoview.jpg\");");
                write.WriteLine("background-repeat: no-repeat;");
                write.WriteLine("background-attachment: fixed;");
                write.WriteLine("background-position: center;");
            }

            write.WriteLine("}");
            write.WriteLine("td");
            write.WriteLine("{");
            write.WriteLine("text-align: center;");
            write.WriteLine("}");
            write.WriteLine("A:link {color: #ffffff; text-decoration: underline;}");
            write.WriteLine("</style>");
            write.WriteLine("</head>");
            write.WriteLine("<body bgcolor=#113181>");
            if(client != ClientType.Zune){
                write.WriteLine("<h2><I>PSP Media Server</I></h2>");
            }
            write.WriteLine("<BR><CENTER>" + text + "<BR></CENTER>");
            
            if (client == ClientType.Zune)
            {
                write.WriteLine("<table width = 400 align = center bgcolor = #242424>");
            }
            else 
            {
                write.WriteLine("<table width = 95% align = center bgcolor = #242424>");
            }
            
            // Flushes so that the stream already holds the page start, even if no rows are added.
            write.Flush();
            
        }

        public void addHeader(string text1, string text2)
        {
            
            write.WriteLine("<tr bgcolor = #616161 >");
            // Both texts are inserted without escaping, so callers can pass markup.
            write.WriteLine("<td width = 225>" + text1 + "</td><td>" + text2 + "</td>");
            write.WriteLine("</tr>");
            write.Flush();
        }
        public void addRow(string text1, string text2)
        {
            
            // Example: the first row gets #303030, the second #424242 and the third #303030 again;
            // header rows don't change the toggle.
            if (colorToggle)
            {
                write.WriteLine("<tr bgcolor = #303030>");
                colorToggle = false;
            }
            else
            {
                write.WriteLine("<tr bgcolor = #424242>");
                colorToggle = true;
            }
            write.WriteLine("<td>" + text1 + "</td><td>" + text2 + "</td>");
            write.WriteLine("</tr>");
            write.Flush();
        }

        /// <summary>
        /// The writer is never disposed here, so the stream stays open and readable after
        /// finishing.
        /// </summary>
        public void finish()
        {
            write.WriteLine("</table>");
            write.WriteLine("</body>");
            write.WriteLine("</html>");
            write.Flush();
        }

    }
}
