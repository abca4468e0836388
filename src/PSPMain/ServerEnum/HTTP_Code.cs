/*
 * Each value equals its HTTP status number, so casting to int gives the status code.
 */
namespace PSPMain.ServerEnum {
    public enum HTTP_Code {
        http_404_FileNotFound = 404,
        http_200_OK = 200,
        http_500_InternalError = 500,
        http_206_PartialContent = 206,
        http_302 = 302,
        http_401_Unauthorized = 401
    }
}
