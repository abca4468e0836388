/*
 * Column positions in a media table row's ItemArray; TABLE_DATA (8) holds the MediaItem object.
 */
namespace PSPMain {
    public enum DataRowOrder {
        TABLE_NAME, 
        TABLE_ARTIST, 
        TABLE_ALBUM, 
        TABLE_TYPE,
        TABLE_DATE, 
        TABLE_FILEPATH, 
        TABLE_SEL,
        TABLE_TITLE,
        TABLE_DATA
    }
}
