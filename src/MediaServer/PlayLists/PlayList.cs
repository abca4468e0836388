/*
 * Reads and writes playlist files in three text formats: an mpl format built from $-prefixed code
 * lines, extended M3U, and the media src and title lines of WPL. FromFile picks the format from
 * the file extension and parses the file into PlayListItem entries, resolving each path through
 * getFile against the playlist's folder. In the mpl and m3u paths, entries whose file cannot be
 * found are dropped, and an empty title falls back to the file name. Save writes mpl and m3u from
 * the Title, IconFilePath and Items properties and throws for WPL.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace MediaServer.PlayLists
{
    public class PlayList
    {
        /// <summary>
        /// Written as an $ICON line only when it is not blank after removing spaces.
        /// </summary>
        private string iconFilePath = "";

        /// <summary>
        /// Defaults to mpl; FromFile overwrites it with the parsed format, and Save branches on it.
        /// </summary>
        private PlayListsType type = PlayListsType.playList_mpl;

        private string title = "";

        //Public Var's
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string IconFilePath
        {
            get { return iconFilePath; }
            set { iconFilePath = value; }
        }

        /// <summary>
        /// Null until it is set or loaded; Save reads items.Length, so it must be assigned first.
        /// </summary>
        private PlayListItem[] items = null;

        public PlayListItem[] Items
        {
            get { return items; }
            set { items = value; }
        }

        public PlayListsType Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Resolved from the application's startup folder when the class is first used.
        /// </summary>
        public static string DefualtPlayListIcon = Application.StartupPath + "\\Images\\playlist.png";

        //Saves
        public void Save(string filepath)
        {
            // FileMode.Create truncates an existing file.
            using (StreamWriter s = new StreamWriter(new FileStream(filepath, FileMode.Create)))
            {
                //Write Header
                if (type == PlayListsType.playList_mpl)
                {
                    s.WriteLine("$MEDIA_LIST");
                    // The second line is the item count, which FromFile uses to size its array.
                    s.WriteLine(items.Length);
                    s.WriteLine("$LIST_TITLE:" + title);//TItle
                    if (iconFilePath.Replace(" ", "") != "") { s.WriteLine("$ICON:" + iconFilePath); }//Icon
                    int i = 0;
                    foreach (PlayListItem item in items)
                    {
                        //Write the Part here
                        s.WriteLine("$TRACK:" + i++);
                        if (item.SongTitle != "") { s.WriteLine("$TITLE:" + item.SongTitle); }
                        if (item.SongAlbum != "") { s.WriteLine("$ALB:" + item.SongAlbum); }
                        if (item.SongArtist != "") { s.WriteLine("$ART:" + item.SongArtist); }
                        // The path line comes last in each track block, which closes the block for
                        // the reader.
                        s.WriteLine("#" + item.FilePath);
                    }//End foreach
                }//End if mpl
                else if (type == PlayListsType.playList_m3u)
                {
                    s.WriteLine("#EXTM3U");
                    foreach (PlayListItem item in items)
                    {
                        // The -1 duration sits after a comma, as in "#EXTINF,-1,Intro"; the reader
                        // takes the text after the first comma from position 8 on, which gives
                        // "Intro".
                        s.WriteLine("#EXTINF,-1," + item.SongTitle);
                        s.WriteLine(item.FilePath);
                    }
                }
                else if (type == PlayListsType.playList_wpl)
                {
                    //In the future
                    throw new Exception("WPL is not supported to save");
                }
                else
                {
                    s.Close();
                    throw new Exception("Invalid Type to Save");
                }
                s.Flush();
                s.Close(); 
            }
        }

        //Get File
        public static PlayList FromFile(string filepath)
        {
            PlayListsType type = PlayListsType.playList_m3u;
            // The extension match is case-insensitive and checks only the ending; any other ending
            // throws before the file is opened.
            if (filepath.ToLower().EndsWith("m3u")) { type = PlayListsType.playList_m3u; }
            else if (filepath.ToLower().EndsWith("mpl")) { type = PlayListsType.playList_mpl; }
            else if (filepath.ToLower().EndsWith("wpl")) { type = PlayListsType.playList_wpl; }
            else { throw new Exception("Could not find type"); }
            return FromFile(filepath, type);
        }

        public static PlayList FromFile(string filePath, PlayListsType type)
        {
            PlayList p = new PlayList();
            p.type = type;
            StreamReader s = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read));
            
            //Go By it!
            if (type == PlayListsType.playList_mpl)
            {
                // The first line must be exactly "$MEDIA_LIST"; the second line is parsed as the
                // declared item count, which sizes Items.
                if (s.ReadLine() != "$MEDIA_LIST") { s.Close(); throw new Exception("Not a valid file for its type"); }//Invalid
                int len = int.Parse(s.ReadLine());
                p.Items = new PlayListItem[len];

                string readLine = "";//Buffer for read line
                try
                {
                    // track indexes the current item and starts at -1; doNotTouch records that a
                    // $TRACK line has already created the slot that the next # path line should
                    // fill.
                    int track = -1;
                    bool doNotTouch = false;
                    while ((readLine = s.ReadLine()) != null)
                    {
                        if (readLine.StartsWith("$"))
                        {//Codes
                            //READ CODES HERE
                            if (readLine.StartsWith("$LIST_TITLE:"))
                            {
                                p.Title = readLine.Substring("$LIST_TITLE:".Length);
                            }
                            else if (readLine.StartsWith("$ICON:"))
                            {
                                p.IconFilePath = readLine.Substring("$ICON:".Length);
                            }
                            else if (readLine.StartsWith("$TRACK:"))
                            {
                                track++;
                                doNotTouch = true;
                                p.Items[track] = new PlayListItem();
                            }
                            else if (readLine.StartsWith("$TITLE:"))
                            {
                                // Title, album and artist lines apply to the most recent $TRACK
                                // item; such a line before any $TRACK indexes -1 and throws, and
                                // the catch turns that into "Invalid mpl file".
                                p.Items[track].SongTitle = readLine.Substring("$TITLE:".Length);
                            }
                            else if (readLine.StartsWith("$ALB:"))
                            {
                                p.Items[track].SongAlbum = readLine.Substring("$ALB:".Length);
                            }
                            else if (readLine.StartsWith("$ART:"))
                            {
                                p.Items[track].SongArtist = readLine.Substring("$ART:".Length);
                            }
                        }//End if starts with $
                        else if (readLine.StartsWith("#"))
                        {//Full Song Path
                            // A path line with no $TRACK before it gets a new slot of its own, so
                            // a file of bare # lines still loads; more entries than the declared
                            // count overflow the array and end in the same exception.
                            if (doNotTouch == false)
                            {
                                p.Items[++track] = new PlayListItem();
                            }
                            doNotTouch = false;
                            // getFile returns null for a file it cannot find, and such items are
                            // dropped below.
                            p.Items[track].FilePath = getFile(readLine.Substring(1), Directory.GetParent(filePath).FullName);
                        }
                    }
                    //Fix Empty items
                    int count = 0;
                    for (int i = 0; i < p.items.Length; i++)
                    {
                        // Compacts the array in order, keeping items that exist and have a path;
                        // with a declared count of 5, three path lines and one missing file, two
                        // items survive.
                        if (p.items[i] != null && p.items[i].FilePath != null) { count++; }
                    }
                    PlayListItem[] newRun = new PlayListItem[count];
                    int j = 0;
                    for (int i = 0; i < p.items.Length; i++)
                    {
                        if (p.items[i] != null && p.items[i].FilePath != null)
                        {
                            newRun[j++] = p.items[i];
                        }
                    }
                    //Look for titles
                    for (int i = 0; i < newRun.Length; i++)
                    {
                        if (newRun[i].SongTitle == "")
                        {
                            // Falls back to the file name after the last slash or backslash, so
                            // "C:\Music\a.mp3" gives "a.mp3".
                            newRun[i].SongTitle = newRun[i].FilePath.Substring(newRun[i].FilePath.Replace('\\', '/').LastIndexOf('/') + 1);
                        }
                    }//End for
                    p.items = newRun;
                }
                catch { s.Close(); throw new Exception("Invalid mpl file"); }
                
            }//End if playList_mpl
            else if (type == PlayListsType.playList_m3u)
            {
                // The first line must be exactly "#EXTM3U".
                if (s.ReadLine() != "#EXTM3U") { s.Close(); throw new Exception("Not a valid file for its type"); }//Bad
                //Count length
                int length = 0;
                // Works in two passes: the first counts #EXTINF lines to size the array, then the
                // stream is rewound and the second pass fills it.
                while (s.EndOfStream == false)
                {
                    string readLine = s.ReadLine();
                    if (readLine.StartsWith("#EXTINF")) { length++; }            
                }
                p.items = new PlayListItem[length];
                s.BaseStream.Seek(0, SeekOrigin.Begin);
                length = 0;
                s.ReadLine();//Eat Header
                while (s.EndOfStream == false)
                {
                    string readLine = s.ReadLine();
                    if (readLine.StartsWith("#EXTINF"))
                    {
                        p.items[length] = new PlayListItem();
                        // The title follows the comma after the duration ("#EXTINF:215,Title").
                        int comma = readLine.IndexOf(',', Math.Min(readLine.Length, "#EXTINF:".Length));
                        p.items[length].SongTitle = comma < 0 ? "" : readLine.Substring(comma + 1);
                        p.items[length].FilePath = getFile(s.ReadLine(), Directory.GetParent(filePath).FullName);
                        // An entry whose file is not found is dropped.
                        if (p.items[length].FilePath == null) p.items[length] = null; else length++;
                    }
                }
                //Look for titles
                for (int i = 0; i < length; i++)
                {
                    // length counts the found entries, which fill slots 0 to length-1 because the
                    // slot of a dropped entry is reused by the next one; trailing null slots go in
                    // the final pass.
                    if (p.items[i].SongTitle == "")
                    {
                        p.items[i].SongTitle = p.items[i].FilePath.Substring(p.items[i].FilePath.Replace('\\', '/').LastIndexOf('/') + 1);
                    }
                }
            }//End if playList_m3u
            else if (type == PlayListsType.playList_wpl)
            {
                // WPL is read line by line, without XML parsing: a first pass counts lines that
                // contain "<media src=", and a second pass extracts the paths.
                int pathCount = 0;
                while (s.EndOfStream == false)
                {
                    string readLine = s.ReadLine();
                    if (readLine.Contains("<media src="))
                    {
                        pathCount++;
                    }
                }
                string[] paths = new string[pathCount];
                s.BaseStream.Seek(0, SeekOrigin.Begin);
                pathCount = 0;
                s.ReadLine();//Eat Header
                while (s.EndOfStream == false)
                {
                    string readLine = s.ReadLine();
                    if (readLine.IndexOf("<media src=") > -1)
                    {
                        // The +1 skips the opening quote, and the path ends at the next double
                        // quote, so <media src="a.mp3"/> gives a.mp3.
                        int start = readLine.IndexOf("<media src=") + ("<media src=".Length + 1);
                        paths[pathCount] = readLine;
                        paths[pathCount] = paths[pathCount].Substring(start);
                        paths[pathCount] = paths[pathCount].Substring(0, paths[pathCount].IndexOf("\""));
                        pathCount++;
                    }
                    else if (readLine.IndexOf("<title>") > -1)
                    {//name:: lets look for the name here...
                        // The playlist title is the text between <title> and </title> on one line;
                        // a later title line replaces an earlier one.
                        int start = readLine.IndexOf("<title>") + "<title>".Length;
                        p.title = readLine;
                        p.title = p.title.Substring(start);
                        p.title = p.title.Substring(0, p.title.IndexOf("</title>"));
                    }
                }
                p.items = new PlayListItem[paths.Length];
                for (int i = 0; i < paths.Length; i++)
                {
                    p.items[i] = new PlayListItem();//make the new thing
                    // When the file is found, the item's title is its file name.
                    p.items[i].FilePath = getFile(paths[i], Directory.GetParent(filePath).FullName);
                    if (p.items[i].FilePath != null)
                        p.items[i].SongTitle = p.items[i].FilePath.Substring(p.items[i].FilePath.Replace('\\', '/').LastIndexOf('/') + 1);
                }
            }
            //Remove unknown
            int kept = 0;
            // Final pass for every format: drops null entries, such as the trailing m3u slots left
            // by missing files.
            for (int i = 0; i < p.Items.Length; i++)
            {
                if (p.Items[i] != null) { kept++; }
            }
            PlayListItem[] keptItems = new PlayListItem[kept];
            kept = 0;
            for (int i = 0; i < p.Items.Length; i++)
            {
                if (p.Items[i] != null) { keptItems[kept++] = p.Items[i]; }
            }
            p.Items = keptItems;
            s.Close();
            //Get Title from file
            if (p.Title == "")
            {
                // Falls back to the playlist's file name, so "lists/party.m3u" gives "party.m3u".
                p.Title = filePath.Substring(filePath.Replace('/', '\\').LastIndexOf('\\') + 1);
            }
            return p;
        }//End from File

        /// <summary>
        /// Resolves a listed path in three steps: as given (absolute, or relative to the working
        /// directory, which Program.Main sets to the application folder), then relative to the
        /// playlist's folder, then by opening that combined path for reading; returns null when all
        /// three fail.
        /// </summary>
        private static string getFile(string file, string sourceFolder)
        {
            if (File.Exists(file)) { return file; }
            if (File.Exists(sourceFolder + "\\" + file)) { return sourceFolder + "\\" + file; }
            try
            {
                FileStream f = new FileStream(sourceFolder + "\\" + file, FileMode.Open, FileAccess.Read, FileShare.Read);
                f.Close();
                return sourceFolder + "\\" + file;
            }
            catch { return null; }
        }
    }
}
