using System.IO;

namespace PSPMain.Media {
    /// <summary>
    /// Tells the media type of a file from its extension.
    /// </summary>
    public static class MediaFormats {
        static string[][] extensions = new string[][] {
            new string[] { "mp3", "wma", "wav", "m4a" },
            new string[] { "jpg", "png", "gif" },
            new string[] { "mp4", "avi", "m4v" },
            new string[] { "m3u", "mpl", "wpl" },
            new string[] { "swf" }
        };

        public static bool IsSupported(string path) {
            return find(path) != -1;
        }

        public static MediaType getType(string path) {
            int type = find(path);
            if (type == -1)
                throw new System.Exception("Unsupported file type: " + path);
            return (MediaType)type;
        }

        // The index of the extension's row, which follows the order of MediaType; -1 when none.
        private static int find(string path) {
            string ext = Path.GetExtension(path).TrimStart('.').ToLower();
            for (int i = 0; i < extensions.Length; i++)
                if (System.Array.IndexOf(extensions[i], ext) != -1)
                    return i;
            return -1;
        }
    }
}
