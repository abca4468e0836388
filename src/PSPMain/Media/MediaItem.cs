/*
 * Describes one media file and maps it to and from server URLs. The constructor reads name,
 * creation time, type, hash and tag data from disk. Missing tags fall back to "Unkown" for audio
 * album and artist, and to the file name for title. getURL builds /MEDIA/ or /WMA/ paths from
 * copyN and the URL-encoded file name. getMediaItemFromUrlFile reverses that path and finds the
 * matching row in MediaLibary.MediaTable. getMediaItemFormDataRow then returns the MediaItem
 * stored in the row's TABLE_DATA column. copyN separates table rows that share a file name and is
 * set from outside through CopyNumber.
 */
using System;
using System.Drawing;
using PSPMain.Media.Info;
using System.Data;
using System.IO;
using System.Web;

namespace PSPMain.Media {
    public sealed class MediaItem {
                        
        private string filePath;
        private string filename;
        private int copyN;
        private MediaType type;
        private DateTime created;
        private string hash;

        private string author = "";
        private string album = "";
        private string title = "";
         
        public MediaItem(string filePath) {
            this.filePath = filePath;
            filename = PSPMain.Media.Info.GetFileInfo.getFileName(filePath);
            created = System.IO.File.GetCreationTime(filePath);
            type = MediaFormats.getType(filePath);
            try {
                // If hashing throws, hash stays null.
                hash = Info.GetFileInfo.getHash(filePath);
            }
            catch  { }

            MediaTag tag = Info.GetFileInfo.getTagInfo(this);
            if (tag.AlbumName != "")
                album = tag.AlbumName;
            else
                if(type==MediaType.Audio)
                    album ="Unkown";

            if (tag.ArtistName != "")
                author = tag.ArtistName;
            else
                if (type == MediaType.Audio)
                    author = "Unkown";

            if (tag.SongTitle != "")
                title = tag.SongTitle;
            else{
                // Drops the last four characters, e.g. song.mp3 becomes song; a name shorter than
                // four characters would throw here.
                title = filename.Substring(0, filename.Length - 4);
            }

        }

        public string getURL(bool directToWMAConverter) {
            // Only names ending in wma (any case) can use the converter path; everything else gets
            // a /MEDIA/ URL.
            if (!filename.ToLower().EndsWith("wma"))
                directToWMAConverter = false;
            // E.g. copyN 2 and "a b.wma" with the converter give /WMA/2/a%20b.mp3, without it
            // /MEDIA/2/a%20b.wma.
            if (!directToWMAConverter)
                return "/MEDIA/" + copyN + "/" + makeURLSafeOrNot(filename, true);
            else
                return "/WMA/" + copyN + "/" + makeURLSafeOrNot(filename.Substring(0, filename.Length-3)+"mp3", true);
        }

        //If safe is true makes *filename* URL safe... 
        //If safe is false revers 
        public static string makeURLSafeOrNot(string url, bool safe) {
            // UrlEncode writes spaces as "+", which is replaced with %20 so the name also works as
            // a path segment.
            if (safe)
                return HttpUtility.UrlEncode(url, System.Text.Encoding.UTF8).Replace("+", "%20");
            else
                return HttpUtility.UrlDecode(url,System.Text.Encoding.UTF8);
        }
         
        public static MediaItem getMediaItemFromUrlFile(string url) {

            // Reverses the /WMA/ form of getURL: /WMA/2/a%20b.mp3 becomes /MEDIA/2/a%20b.wma.
            if (url.StartsWith("/WMA/")) {
                url = "/MEDIA/" + url.Substring(5);
                url = url.Substring(0, url.Length - 3) + "wma";
            }

            if (url.StartsWith("/MEDIA/")){
                url = url.Substring(7);
                url = makeURLSafeOrNot(url, false);
                int copyNumber = -1;
                // After decoding, "2/a b.wma" yields copy number 2; a missing slash or a
                // non-numeric prefix returns null.
                if (url.IndexOf('/') < 0 || !int.TryParse(url.Substring(0, url.IndexOf('/')), out copyNumber))
                    return null;
                url = url.Substring(url.LastIndexOf('/') + 1);
                
                // Single quotes are doubled so the name is a valid literal in the DataTable
                // filter.
                DataRow[] drs = MediaServer.MediaLibary.MediaTable.Select("Name = '" + url.Replace("'","''") + "'");
                MediaItem mI = null;
                if (drs.Length == 0)
                    return null;
                // With several rows of the same name, the copy number picks one, or the result
                // stays null if none match. A single row is returned whatever its copy number.
                if (drs.Length > 1) { 
                    for(int i = 0 ; i < drs.Length ; i++){
                        MediaItem m = getMediaItemFormDataRow(drs[i]);
                        if(m != null)
                            if (m.CopyNumber == copyNumber) {
                                mI = m;
                                break;
                            }
                    }
                }else
                    mI = getMediaItemFormDataRow(drs[0]);
                
                return mI;
            }else
                return null;
        }

        #region Properties
        public DateTime Created {
            get {
                return created;
            }
        }
        
        public String FilePath {
            get {
                return filePath;
            }
        }

        public String FileName {
            get {
                return filename;
            }
        }

        public int CopyNumber {
            get {
                return copyN;
            }
            set {
                copyN = value;
            }
        }

        public MediaType Type {
            get {
                return type;
            }
        }
        
        public String Author{
            get {
                return author;
            }
            set {
                author = value;
            }
        }
        
        public String Album {
            get {
                return album;
            }
            set{
                album = value;
            }
        }

        public String Title{
            get {
                return title;
            }
            set{
                title = value;
            }
        }
        public string Hash {
            get { return hash; }
        }
        #endregion

        public override string ToString() {
            return Title;
        }

        public Bitmap Icon(int width,int height) {
            return new Bitmap(width,height);
        }

        public static MediaItem getMediaItemFormDataRow(DataRow d) {
            // Throws instead of returning null when the column does not hold a MediaItem.
            if (d.ItemArray[(int)PSPMain.DataRowOrder.TABLE_DATA] is MediaItem)
                return (MediaItem)d.ItemArray[(int)PSPMain.DataRowOrder.TABLE_DATA];
            throw new Exception("Unable to get media item");
        }
    }
}
