using System.Collections;
using System.ComponentModel;
using System.Data;

namespace MediaServer.WatchFolder {
    /// <summary>
    /// Holds the watch folders, one row each in Table (Path, Type) in the same order.
    /// </summary>
    public class FolderManager {
        public readonly DataTable Table = new DataTable("Folders");
        private ArrayList folders = new ArrayList();
        private ISynchronizeInvoke synchronizingObject;

        /// <param name="synchronizingObject">Where the folders' file events run (the main window), or null.</param>
        public FolderManager(ISynchronizeInvoke synchronizingObject) {
            this.synchronizingObject = synchronizingObject;
            Table.Columns.Add("Path");
            Table.Columns.Add("Type");
        }

        public void addFolder(string path, WatchFolderType type) {
            WatchFolder folder = new WatchFolder(path, type, synchronizingObject);
            folders.Add(folder);
            Table.Rows.Add(path, type.ToString());
            folder.scan();
        }

        public WatchFolder getFolder(DataRow row) {
            return (WatchFolder)folders[Table.Rows.IndexOf(row)];
        }

        public void removeFolder(DataRow row) {
            WatchFolder folder = getFolder(row);
            folder.stop();
            folder.removeItems();
            folders.Remove(folder);
            Table.Rows.Remove(row);
        }

        internal void changeFolder(changeFolder change) {
            change.folder.removeItems();
            change.folder.type = change.newType;
            change.row["Type"] = change.newType.ToString();
            change.folder.scan();
        }
    }
}
