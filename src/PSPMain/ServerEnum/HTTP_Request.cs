/*
 * The two HTTP request methods: GET and HEAD.
 */
namespace PSPMain.ServerEnum {
    public enum HTTP_Request {
        http_GET,
        http_HEAD
    }
}
