/*
 * Reads a music library XML file in the user's Music folder line by line, picks out each Location
 * entry that is a local file URL, turns it into a filesystem path, and keeps it when the media
 * format check passes and the file exists. canGet only reports whether that library file is
 * present. Getitems does the scan itself and wraps each kept path in a MediaItem.
 */
using System;
using System.IO;
using System.Collections;
using MediaServer;
using PSPMain;

namespace MediaServer
{
    static class iTunes
    {
        /// <summary>
        /// True exactly when the library file exists under the Music folder; Getitems repeats the
        /// same check, so calling this first is not required.
        /// </summary>
        public static bool canGet
        {
            get {
                string iTunesLibraryFileloc = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                if (File.Exists(iTunesLibraryFileloc + @"\iTunes\iTunes Music Library.xml"))
                {
                    return true;
                }
                return false;
            }            
            
        }

        public static PSPMain.Media.MediaItem[] Getitems()
        {
            try
            {
                // Paths are collected in file order, and a path listed twice is kept twice.
                ArrayList items = new ArrayList();
                string iTunesLibraryFileloc = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + @"\iTunes\iTunes Music Library.xml";
                if (File.Exists(iTunesLibraryFileloc))
                {
                    using (StreamReader r = new StreamReader(File.OpenRead(iTunesLibraryFileloc)))
                        while (!r.EndOfStream)
                        {
                            string line = r.ReadLine().Replace("	", "");
                            if (line.StartsWith("<key>Location</key>"))
                            {
                                // The offset 27 is the length of the opening key-and-string tags,
                                // so the value starts right after them; the closing tag is then
                                // removed.
                                string file = line.Substring(line.IndexOf("<key>Location</key><string>") + 27).Replace("</string>", "");
                                if (file.StartsWith("file://localhost/"))
                                {
                                    // On Windows a drive follows "localhost/" ("C:/..."); elsewhere the
                                    // path starts at the root, so its leading '/' is kept.
                                    file = (Path.DirectorySeparatorChar == '/' ? file.Substring(16) : file.Substring(17).Replace("/", @"\")).Replace("%20", " ");
                                    bool AddFile = false;
                                    if (PSPMain.Media.MediaFormats.IsSupported(file))
                                    {
                                        AddFile = true;
                                    }                                
                                    if (AddFile && File.Exists(file))
                                    {
                                        items.Add(file);
                                    }

                                }
                            }
                        }
                    // Every stored item is a string, so the cast below holds; an empty list gives
                    // an empty array.
                    object[] files = items.ToArray();
                    PSPMain.Media.MediaItem[] mediafiles = new PSPMain.Media.MediaItem[files.Length];
                    for (int i = 0; i < files.Length; i++)
                    {
                        mediafiles[i] = new PSPMain.Media.MediaItem((string)files[i]);
                    }
                    return mediafiles;
                }
                else
                {
                    // A missing library file, like any exception above, yields an empty array
                    // rather than null.
                    return new PSPMain.Media.MediaItem[0];
                }
            }
            catch { return new PSPMain.Media.MediaItem[0]; }
        }
        

    }
}
