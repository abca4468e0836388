/*
 * Playlist file formats: m3u, wpl and mpl.
 */
namespace MediaServer.PlayLists {
    public enum PlayListsType {
        playList_m3u,
        playList_wpl,
        playList_mpl
    }
}
