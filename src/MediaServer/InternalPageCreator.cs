/*
 * Contract for internal pages: CreatesFile claims a request path, and CreateFile builds its
 * stream.
 */
using PSPMain;
using System.IO;

namespace MediaServer {
    public interface InternalPageCreator {
        bool CreatesFile(string file);
        Stream CreateFile(ref ClientInfo info);
    }
}
