/*
 * Holds one pending change: a watch folder, the type it should switch to, and the data row it
 * belongs to.
 */
namespace MediaServer.WatchFolder {
    class changeFolder {
        public System.Data.DataRow row;
        public WatchFolder folder;
        public WatchFolderType newType = WatchFolderType.All;
        public changeFolder(WatchFolder folder, WatchFolderType t, System.Data.DataRow row) {
            this.folder = folder;
            this.newType = t;
            this.row = row;
        }
    }
}
