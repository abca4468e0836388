/*
 * Three severity levels for messages, from normal to important.
 */
namespace MediaServer {
    public enum TypeOfMessage {
        normal,
        medium,
        important
    }
}
