/*
 * Enumerates the media categories a request can target, plus a combined value.
 */
namespace MakeXML {
    enum RequestType {
        music,
        photo,
        video,
        all
    }
}
