using System.IO;
using PSPMain;

namespace MediaServer.RSSIcons
{
    /// <summary>
    /// Serves the feed images that the settings name (RSS_IMAGE_MUSIC, PHOTO, VIDEO and ALL).
    /// </summary>
    public class Icons : InternalPageCreator
    {
        public static string MusicIcon = "/RSSICONS/music.png";
        public static string PhotoIcon = "/RSSICONS/photo.png";
        public static string VideoIcon = "/RSSICONS/video.png";
        public static string AllIcon = "/RSSICONS/all.png";

        public bool CreatesFile(string file)
        {
            // This claims every path under /RSSICONS/, case-sensitively. Names other than the four
            // below get no stream.
            return file.StartsWith("/RSSICONS/");
        }

        public Stream CreateFile(ref ClientInfo info)
        {
            string image = null;
            if (info.File == MusicIcon) image = GlobalObjects.settings.RSS_IMAGE_MUSIC;
            else if (info.File == PhotoIcon) image = GlobalObjects.settings.RSS_IMAGE_PHOTO;
            else if (info.File == VideoIcon) image = GlobalObjects.settings.RSS_IMAGE_VIDEO;
            else if (info.File == AllIcon) image = GlobalObjects.settings.RSS_IMAGE_ALL;
            // A null return also covers a setting that names a file no longer on disk.
            if (image == null || !File.Exists(image))
                return null;
            // The extension is taken without its dot, so "rssALL.png" looks up "png". An unknown
            // type leaves ContentType as it was.
            ServerSettings.ContentType type = ServerSettings.ContentType.GetType(Path.GetExtension(image).TrimStart('.'));
            if (type != null)
                info.ContentType = type.content_type;
            // FileShare.Read lets other requests read the same icon at the same time.
            return new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
