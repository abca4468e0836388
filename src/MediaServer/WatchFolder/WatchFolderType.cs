/*
 * Media category a watched folder collects, with All covering every category.
 */
namespace MediaServer.WatchFolder {
    public enum WatchFolderType {
        Audio,
        Photo,
        Video,
        PlayList,
        Flash,
        All
    }
}
