/*
 * Builds two HTML listing pages from MediaLibary.MediaTable, one for music and one for video, and
 * streams files under /safevideo/. Each row's MediaItem supplies the title and its /MEDIA/ URL.
 * Video rows link to a /SAFEVIDEO/ name made of a fixed prefix and random digits. The real item is
 * resolved from the file argument, so the name itself has no effect. Requests under /safevideo/
 * resolve the file argument back to a MediaItem and stream either its video or its .THM icon.
 */
using System;
using PSPMain;
using PSPMain.Media;
using System.Data;
using System.IO;

namespace MediaServer.InternalFileCreators.MusicDown {
    class MusicDown : InternalPageCreator {

        #region InternalPageCreator Members
        public bool CreatesFile(string file) {
            if (file.ToLower() == "/musicdown.html" || file.ToLower() == "/videodown.html" || file.ToLower().StartsWith("/safevideo/"))
                return true;
            return false;
        }

        public Stream CreateFile(ref ClientInfo info) {
            if (info.File.ToLower() == "/musicdown.html") {
                HTMLMenu hm = new HTMLMenu("PSP Media Server: Music Download", "Select the songs you want.",info.ClientKind);
                hm.addHeader("Song", "Artist/Album");
                foreach (DataRow d in MediaLibary.MediaTable.Select("Type ='Music'","Title ASC")) {
                    MediaItem m = MediaItem.getMediaItemFormDataRow(d);
                    hm.addRow("<A HREF=\"" + m.getURL(false) + "\">" + m.Title + "</A>",  m.Author +"/"+ m.Album);
                }
                hm.finish();

                return hm.stream;
            }else if (info.File.ToLower() == "/videodown.html") {
                HTMLMenu hm = new HTMLMenu("PSP Media Server: Video Download", "Select the videos you want.", info.ClientKind);
                hm.addHeader("Video", "Safe Name");
                Random r = new Random();
                foreach (DataRow d in MediaLibary.MediaTable.Select("Type ='Video'", "Title ASC")) {
                    MediaItem m = MediaItem.getMediaItemFormDataRow(d);

                    string imgTag = "";
                    // The icon path swaps the last three characters of the media path for THM,
                    // e.g. clip.mp4 becomes clip.THM.
                    if (File.Exists(m.FilePath.Substring(0, m.FilePath.Length - 3) + "THM"))
                        imgTag = "<IMG SRC=\"http://" + info.IP + "/SAFEVIDEO/getIcon.jpg?file=" + m.getURL(false) + "\"><BR>";

                    hm.addRow(imgTag+"<A HREF=\"" + m.getURL(false) + "\">" + m.Title + "</A>",
                        "<A HREF=\"http://" + info.IP + "/SAFEVIDEO/MAQ4"+ (r.Next(0,9)) + r.Next(0, 9) + r.Next(0, 9) + r.Next(0, 9) +".MP4?file=" + m.getURL(false) + "\">Safe Name</A>");
                }
                hm.finish();

                return hm.stream;
            } else if (info.File.ToLower().StartsWith("/safevideo/")) {
                // Any exception, including a file argument that resolves to no item, is swallowed
                // and the method returns null.
                try {
                    if (info.getFileArg("file") != "\n\0") {
                        if (info.File.ToLower() == "/safevideo/geticon.jpg") {
                            MediaItem m = MediaItem.getMediaItemFromUrlFile(info.getFileArg("file"));
                            return new FileStream(m.FilePath.Substring(0, m.FilePath.Length - 3) + "THM", FileMode.Open, FileAccess.Read, FileShare.Read); 
                        }

                        info.ContentType = "video/mp4";
                        return new FileStream(PSPMain.Media.MediaItem.getMediaItemFromUrlFile(info.getFileArg("file")).FilePath, FileMode.Open, FileAccess.Read, FileShare.Read); 
                    }
                }
                catch { }
            }

            return null;
        }

        #endregion
    }
}
