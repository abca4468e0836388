// Stand-in for the Windows shell's COM interop (Shell32): only the members GetFileInfo calls.
// A folder and an item exist when the directory and the file do; the artist, album and title
// columns give the file's tags through TagLibSharp, every other column "".
using System;
using System.IO;

namespace Shell32
{
    public interface Shell
    {
        Folder NameSpace(object vDir);
    }

    public class ShellClass : Shell
    {
        public Folder NameSpace(object vDir)
        {
            return Directory.Exists((string)vDir) ? new Folder((string)vDir) : null;
        }
    }

    public class FolderItem
    {
        public readonly string Path;
        public FolderItem(string path) { Path = path; }
    }

    public class Folder
    {
        readonly string dir;
        public Folder(string dir) { this.dir = dir; }

        public FolderItem ParseName(string bName)
        {
            string path = System.IO.Path.Combine(dir, bName);
            return File.Exists(path) ? new FolderItem(path) : null;
        }

        // The shell numbers its artist, album and title columns 9, 17, 10 before version 6 and
        // 13, 14, 21 from then on.
        public string GetDetailsOf(object vItem, int iColumn)
        {
            bool old = Environment.OSVersion.Version.Major < 6;
            int artist = old ? 9 : 13, album = old ? 17 : 14, title = old ? 10 : 21;
            if (vItem == null || (iColumn != artist && iColumn != album && iColumn != title))
                return "";
            try
            {
                using (TagLib.File file = TagLib.File.Create(((FolderItem)vItem).Path))
                {
                    string value = iColumn == artist ? file.Tag.FirstPerformer : iColumn == album ? file.Tag.Album : file.Tag.Title;
                    return value ?? "";
                }
            }
            catch { return ""; }
        }
    }
}
