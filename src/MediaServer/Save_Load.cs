using System;
using System.Collections;
using System.Data;
using System.IO;
using MediaServer.WatchFolder;
using PSPMain.Media;

namespace MediaServer
{
    /// <summary>
    /// The library file: every item with its tags, the added and removed lists, and the watch
    /// folders. Read at start, written on exit.
    /// </summary>
    public static class Save_Load
    {
        public static string LibaryFile = "Libary.dat";

        /// <summary>
        /// Five slots per item: path, hash, title, album, artist. Null until a library file with
        /// items is read (GetFileInfo reads its first slot whenever it is not null).
        /// </summary>
        public static string[] FilesFromLibaryFile = null;

        /// <summary>
        /// Reads the library file, fills the added and removed lists and returns the watch folders
        /// as path and type pairs. A missing file gives no items and no folders.
        /// </summary>
        public static string[][] Load()
        {
            if (!File.Exists(LibaryFile))
                return new string[0][];
            using (StreamReader r = new StreamReader(LibaryFile))
            {
                if (r.ReadLine() != "PSP_LIBARY")
                    return new string[0][];
                string[] items = readList(r, 5);
                if (items.Length > 0)
                    FilesFromLibaryFile = items;
                MediaLibary.addedList.AddRange(readList(r, 1));
                MediaLibary.removedList.AddRange(readList(r, 1));
                string[] folders = readList(r, 2);
                string[][] ret = new string[folders.Length / 2][];
                for (int i = 0; i < ret.Length; i++)
                    ret[i] = new string[] { folders[i * 2], folders[i * 2 + 1] };
                return ret;
            }
        }

        private static string[] readList(StreamReader r, int slots)
        {
            string[] list = new string[int.Parse(r.ReadLine()) * slots];
            for (int i = 0; i < list.Length; i++)
                list[i] = r.ReadLine();
            return list;
        }

        public static void Save()
        {
            using (StreamWriter w = new StreamWriter(LibaryFile))
            {
                w.WriteLine("PSP_LIBARY");
                w.WriteLine(MediaLibary.MediaTable.Rows.Count);
                foreach (DataRow row in MediaLibary.MediaTable.Rows)
                {
                    MediaItem item = MediaItem.getMediaItemFormDataRow(row);
                    w.WriteLine(item.FilePath);
                    w.WriteLine(item.Hash);
                    w.WriteLine(item.Title);
                    w.WriteLine(item.Album);
                    w.WriteLine(item.Author);
                }
                writeList(w, MediaLibary.addedList);
                writeList(w, MediaLibary.removedList);
                w.WriteLine(MediaLibary.FolderManager.Table.Rows.Count);
                foreach (DataRow row in MediaLibary.FolderManager.Table.Rows)
                {
                    w.WriteLine(row["Path"]);
                    w.WriteLine(row["Type"]);
                }
            }
        }

        private static void writeList(StreamWriter w, ArrayList list)
        {
            w.WriteLine(list.Count);
            foreach (string s in list)
                w.WriteLine(s);
        }
    }
}
