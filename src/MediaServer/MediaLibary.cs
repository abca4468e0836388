/*
 * Keeps one shared media DataTable and adds or removes file rows in it. It also tracks per-type
 * counts and lists of paths that were added or removed with a flag. AddItem either writes a row at
 * once, after skipping paths already present and setting a copy number from rows with the same
 * name. Between StartBulkAdd and StopBulkAdd it instead hands the item to a low-priority worker
 * thread, which runs the same checks before adding. Every table change is made under a lock on the
 * table object, so MediaTable must be assigned before any add or remove, and the table and folder
 * manager can each be set only once.
 */
using System;
using System.Data ;
using System.IO ;
using PSPMain;
using PSPMain.Media;
using System.Collections ;
using System.Threading;
using System.Windows.Forms ;
using MediaServer.WatchFolder;

namespace MediaServer
{
    public static class MediaLibary
    {
        #region static stuff
        /// <summary>
        /// The shared table, which is also the lock object for every add and remove; its setter
        /// assigns it only while it is still null.
        /// </summary>
        private static DataTable mediaTable=null;
        private static FolderManager manager=null;
        private static int numM = 0;
        private static int numP = 0;
        private static int numV = 0;
        private static int numPl = 0;
        private static int numFl = 0;
        /// <summary>
        /// Holds paths added with the list flag; adding a path clears it from removedList, and
        /// removing one with the flag clears it from here, so these calls never leave a path in
        /// both lists.
        /// </summary>
        public static ArrayList addedList = new ArrayList();
        public static ArrayList removedList = new ArrayList();

        public static int NumberOfMusic
        {
            get { return numM; }
        }
        public static int NumberOfPhoto
        {
            get { return numP; }
        }
        public static int NumberOfVideo
        {
            get { return numV; }
        }
        public static int NumberOfPlayLists
        {
            get { return numPl; }
        }
        public static int NumberOfFlash
        {
            get { return numFl; }
        }
        #endregion

        #region Add and remove media
        public static void AddItem(string path)
        {
            AddItem(path, false);
        }
        public static void AddItem(string path, bool addToAddList)
        {
            // Missing files and unsupported formats are dropped without any error.
            if (!File.Exists(path)) return;
            lock (mediaTable)
            {
                if (MediaFormats.IsSupported(path))
                {
                    MediaItem item = new MediaItem(path);

                    if(addToAddList) addedList.Add(path);
                    // Runs even when addToAddList is false, so any accepted add clears the path
                    // from removedList.
                    checkForRemoveListConflict(path);

                    // In bulk mode these checks are skipped here because the worker thread repeats
                    // them under the same lock before it adds the row.
                    if (!bulk)
                    {
                        if (mediaTable.Select("FilePath = '" + item.FilePath.Replace("'", "''") + "'").Length > 0)
                            return;

                        int copyNumber = 0;
                        // CopyNumber is the count of existing rows whose Name equals the file name;
                        // e.g. two matches give CopyNumber 2.
                        if ((copyNumber = mediaTable.Select("Name= '" + item.FileName.Replace("'", "''") + "'").Length) > 0)
                            item.CopyNumber = copyNumber;
                    }

                    // Counters rise only here, when an item is accepted or queued. In bulk mode
                    // that happens before the worker's duplicate check, and removing a row never
                    // lowers them.
                    if (item.Type == MediaType.Audio) numM++;
                    else if (item.Type == MediaType.Photo) numP++;
                    else if (item.Type == MediaType.Video) numV++;
                    else if (item.Type == MediaType.PlayList) numPl++;
                    else if (item.Type == MediaType.Flash) numFl++;

                    
                    if (MediaLibary.bulk)
                    {
                        bulkWorker.queue.Add(item);
                    }
                    else
                        mediaTable.Rows.Add(createTableSafeObjectArray(item));
                }
            }
        }

        private static void checkForRemoveListConflict(string filepath)
        {
            ArrayList rem = new ArrayList();
            foreach (object o in MediaLibary.removedList)
                if ((string)o == filepath) rem.Add(o);
            foreach (object o in rem)
                MediaLibary.removedList.Remove(o);
        }

        /// <summary>
        /// Worker that drains queued items in bulk mode; it is replaced on each StartBulkAdd made
        /// while bulk is off.
        /// </summary>
        private static addFileToTable bulkWorker = null;
        private static bool bulk = false;
        public static void StartBulkAdd()
        {
            if (!MediaLibary.bulk)
            {
                bulkWorker = new addFileToTable();
                bulk = true;
            }
        }
        /// <summary>
        /// Queues null as the end marker, so the worker adds every item queued before it and then
        /// exits. This needs a prior StartBulkAdd, because bulkWorker is dereferenced here.
        /// </summary>
        public static void StopBulkAdd()
        {
            bulk = false;
            bulkWorker.queue.Add(null);
        }
        public  static bool InBulkMode
        {
            // Stays true after StopBulkAdd until the worker reaches the null marker and its thread
            // stops.
            get { return bulkWorker != null && bulkWorker.isGoing(); }
        }


        public static void RemoveItem(ref DataRow d)
        {
            RemoveItem(ref d, false);
        }
        public static void RemoveItem(ref DataRow d, bool addToIgnoreList)
        {
            // Reads the path from the row before the row is removed, then moves that path from
            // addedList to removedList.
            if(addToIgnoreList) addToRemoveList(MediaItem.getMediaItemFormDataRow(d).FilePath);
            lock (mediaTable)
                MediaTable.Rows.Remove(d);
        }

       

        private static void addToRemoveList(string filepath)
        {
            ArrayList copies = new ArrayList();
            foreach (object o in MediaLibary.addedList)
                if ((string)o == filepath) copies.Add(o);
            foreach (object o in copies)
                MediaLibary.addedList.Remove(o);
            MediaLibary.removedList.Add(filepath);
        }


        //// worker function for the dataTable Add            
        public static object[] createTableSafeObjectArray(MediaItem item)
        {
            // Nine slots, each filled at the index given by DataRowOrder. The MediaItem itself
            // goes in the data slot, and the selection flag starts false.
            object[] obj = new object[9];

            obj[(int)DataRowOrder.TABLE_NAME] = item.FileName;
            obj[(int)DataRowOrder.TABLE_ARTIST] = item.Author;
            obj[(int)DataRowOrder.TABLE_ALBUM] = item.Album;
            switch (item.Type)
            {
                case MediaType.Audio: obj[(int)DataRowOrder.TABLE_TYPE] =  "Music"; break;
                case MediaType.Photo: obj[(int)DataRowOrder.TABLE_TYPE] =  "Photo";break;
                case MediaType.Video: obj[(int)DataRowOrder.TABLE_TYPE] =  "Video";break;
                case MediaType.PlayList: obj[(int)DataRowOrder.TABLE_TYPE] =  "Play List";break;
                case MediaType.Flash: obj[(int)DataRowOrder.TABLE_TYPE] = "Flash"; break;
                // Any type not listed above is labelled "ERROR".
                default: obj[(int)DataRowOrder.TABLE_TYPE] = "ERROR";break;
            }
            obj[(int)DataRowOrder.TABLE_DATE] = item.Created.ToShortDateString();
            obj[(int)DataRowOrder.TABLE_FILEPATH] = item.FilePath;
            obj[(int)DataRowOrder.TABLE_SEL] = false;
            obj[(int)DataRowOrder.TABLE_TITLE] = item.Title;
            obj[(int)DataRowOrder.TABLE_DATA] = item;

            return obj;
        }

        public static DataTable MediaTable
        {
            get
            {
                return mediaTable;
            }
            set
            {
                if(mediaTable==null)
                mediaTable = value;
            }
        }
        /// worker class for the dataTable Add        

        private class addFileToTable
        {
            private Thread t;
            public readonly ArrayList queue = ArrayList.Synchronized(new ArrayList());

            public addFileToTable()
            {
                ThreadStart ts = new ThreadStart(add);
                t = new Thread(ts);
                t.Priority = ThreadPriority.Lowest;
                t.Start();
            }
            /// <summary>
            /// Each pass rescans the queue from x, the last index reached, so items are added in
            /// queue order. Re-reading index x on the next pass is harmless, since its path is
            /// either already in the table or skipped again. The outer loop keeps polling until a
            /// null entry makes the method return.
            /// </summary>
            private void add()
            {
                int x = 0;
                while (queue != null)
                {
                    for (int i = x; i < queue.Count; i++)
                    {
                        x = i;
                        if (queue[i] == null) return;
                        lock (MediaLibary.mediaTable)
                        {
                            MediaItem item = (MediaItem)queue[i];
                            if (mediaTable.Select("FilePath = '" + item.FilePath.Replace("'", "''") + "'").Length > 0)
                                continue;

                            int copyNumber = 0;
                            if ((copyNumber = mediaTable.Select("Name= '" + item.FileName.Replace("'", "''") + "'").Length) > 0)
                                item.CopyNumber = copyNumber;

                            mediaTable.Rows.Add(createTableSafeObjectArray(item));
                        }
                    }
                }
            }
            public bool isGoing()
            {
                // Every state other than Stopped or Aborted, such as Unstarted or WaitSleepJoin,
                // counts as still going.
                if (t.ThreadState == ThreadState.Stopped || t.ThreadState == ThreadState.Aborted)
                    return false;
                return true ;
            }
        }



        public static FolderManager FolderManager
        {
            get
            {
                return manager;
            }
            set { if(manager==null) manager = value; }
        }
        #endregion
    }
}
