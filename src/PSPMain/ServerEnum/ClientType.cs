/*
 * The client kinds the server tells apart.
 */
namespace PSPMain.ServerEnum {
    public enum ClientType {
        PSP,
        PC,
        Unknown,
        Zune
    }
}
