using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using PSPMain.Media;

namespace MediaServer.WatchFolder {
    /// <summary>
    /// A folder whose supported files of one type (All: any type) are kept in the library, also
    /// as files are created, deleted or renamed there. Files on MediaLibary.removedList stay out.
    /// </summary>
    public class WatchFolder {
        public readonly string path;
        public WatchFolderType type;
        private FileSystemWatcher watcher;

        public WatchFolder(string path, WatchFolderType type, ISynchronizeInvoke synchronizingObject) {
            this.path = path;
            this.type = type;
            watcher = new FileSystemWatcher(path);
            watcher.IncludeSubdirectories = true;
            watcher.SynchronizingObject = synchronizingObject;
            watcher.Created += delegate(object s, FileSystemEventArgs e) { add(e.FullPath); };
            watcher.Deleted += delegate(object s, FileSystemEventArgs e) { remove(e.FullPath); };
            watcher.Renamed += delegate(object s, RenamedEventArgs e) { remove(e.OldFullPath); add(e.FullPath); };
            watcher.EnableRaisingEvents = true;
        }

        public bool fits(string file) {
            return MediaFormats.IsSupported(file) && (type == WatchFolderType.All || (int)MediaFormats.getType(file) == (int)type);
        }

        public void scan() {
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                add(file);
        }

        private void add(string file) {
            lock (MediaLibary.MediaTable) {
                if (fits(file) && !MediaLibary.removedList.Contains(file))
                    MediaLibary.AddItem(file);
            }
        }

        private void remove(string file) {
            removeWhere(delegate(string p) { return p == file; });
        }

        /// <summary>
        /// Takes every item under this folder out of the library (not onto the removed list),
        /// except files added by hand (on MediaLibary.addedList).
        /// </summary>
        public void removeItems() {
            string prefix = path.TrimEnd('/', '\\');
            removeWhere(delegate(string p) { return (p.StartsWith(prefix + "/") || p.StartsWith(prefix + "\\")) && !MediaLibary.addedList.Contains(p); });
        }

        private void removeWhere(System.Predicate<string> match) {
            lock (MediaLibary.MediaTable) {
                foreach (DataRow row in MediaLibary.MediaTable.Rows.Cast<DataRow>().Where(r => match((string)r["FilePath"])).ToArray())
                    MediaLibary.MediaTable.Rows.Remove(row);
            }
        }

        public void stop() {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }
}
