/*
 * The media kinds a file can be classified as.
 */
namespace PSPMain.Media {
    public enum MediaType {
        Audio,
        Photo,
        Video,
        PlayList,
        Flash
    }
}
