/*
 * Serves a password-gated browser over the server machine's drives and folders, plus downloads of
 * single files. view.html with no path lists logical drives; with a folder path it lists a parent
 * link, subfolders and files. Every link carries the password as a query argument so the next
 * request passes the check again. File links go to /FILE_VIEWER/GET/, which streams the file named
 * by the path argument. Checks run in order: disabled setting first, then password; only view.html
 * gets an explanatory HTML page, and any other path gets null.
 */
using System;
using System.IO;
using PSPMain;
using PSPMain.Media;

namespace MediaServer.File_Viewer {
    class fileViewer : InternalPageCreator{
        #region InternalPageCreator Members
        
        public bool CreatesFile(string file) {
            if(file.ToUpper().StartsWith("/FILE_VIEWER/"))
                return true;
            return false;
        }

        public Stream CreateFile(ref ClientInfo info) {
            string _file = info.File.Substring("/FILE_VIEWER/".Length).ToLower();
            string password = info.getFileArg("password");
            // A "\n\0" result from getFileArg is treated here as a missing argument and becomes an
            // empty string.
            if (password == "\n\0")
                password = "";

            if (!GlobalObjects.settings.FileViewerEnabled && _file == "view.html") {
                HTMLMenu hm = new HTMLMenu("PSP Media Server: PSP File Viewer", "The file viewer is disabled.<BR><A HREF=\"http://" + info.IP + "\">Go Back</a> ", info.ClientKind);
                hm.finish();
                return hm.stream;
            }else if (!GlobalObjects.settings.FileViewerEnabled)
                return null;
            else if (password != GlobalObjects.settings.FileVeiwerPassword && _file == "view.html") {
                // The form's empty ACTION submits back to the same page, adding the entered
                // password as a query argument.
                string msg = "Please enter password,<BR><form  ACTION=\"\" NAME=\"f\">\n";
                msg += "<input type=\"PASSWORD\" name=\"password\">";
                msg +="<INPUT TYPE = Submit VALUE=\"Submit\" >\n" + "</form>\n";
                HTMLMenu hm = new HTMLMenu("PSP Media Server: PSP File Viewer", msg, info.ClientKind);
                hm.finish();
                return hm.stream;
            }else if(password != GlobalObjects.settings.FileVeiwerPassword)
                return null;

            if (_file == "view.html") {
                string path = info.getFileArg("path");
                if (path == "\n\0")
                    path = "";
                // Links encode paths with makeURLSafeOrNot(..., true), so the value is decoded
                // back into a file system path here.
                path = MediaItem.makeURLSafeOrNot(path, false);
                DirectoryInfo di = null;
                string[] drives = new string[0];
                // An empty path lists drives. A path that does not exist leaves di null and drives
                // empty, so the page shows only the Root link.
                if (path == "") {
                    drives = Directory.GetLogicalDrives();
                } else if (Directory.Exists(path)){
                    di = new DirectoryInfo(path);
                }
                // The leading '&' lets this be appended after path=...; the Root link drops it
                // with Substring(1) so its query starts with password=.
                password = "&password=" + password;
                HTMLMenu hm = new HTMLMenu("PSP Media Server: File Viewer", "", info.ClientKind);
                hm.addHeader("File/Folder", "Type");
                for (int i = 0; i < drives.Length; i++)
                    hm.addRow("<A HREF = \"http://" + info.IP + "/FILE_VIEWER/view.html?path=" + drives[i] + password + "\">" + drives[i] + "</a>", "Drive");

                // At a drive root Parent is null and drives is empty, so the ".." link goes to the
                // drive list instead.
                if (di != null && di.Parent != null)
                    hm.addRow("<A HREF = \"http://" + info.IP + "/FILE_VIEWER/view.html?path=" + MediaItem.makeURLSafeOrNot(di.Parent.FullName, true) + password + "\">..</a>", "Folder");
                else if (drives.Length == 0)
                    hm.addRow("<A HREF = \"http://" + info.IP + "/FILE_VIEWER/view.html?" + password.Substring(1) + "\">..</a>", "Root");

                if (di != null) {
                    foreach (DirectoryInfo d in di.GetDirectories()) {
                        hm.addRow("<A HREF = \"http://" + info.IP + "/FILE_VIEWER/view.html?path=" + MediaItem.makeURLSafeOrNot(d.FullName, true) + password + "\">" + d.Name + "</a>", "Folder");
                    }
                    foreach (FileInfo f in di.GetFiles()) {
                        // The segment after GET/ is only the display name; the GET branch reads
                        // the full path from the path argument.
                        hm.addRow("<A HREF = \"http://" + info.IP + "/FILE_VIEWER/GET/" + MediaItem.makeURLSafeOrNot(f.Name, true) + "?path=" + MediaItem.makeURLSafeOrNot(f.FullName, true) + password + "\">" + f.Name + "</a>", "File");
                    }
                }

                hm.finish();
                return hm.stream;
            } else if (info.File.ToUpper().StartsWith("/FILE_VIEWER/GET/")) {
                string path = info.getFileArg("path");
                if (path == "\n\0")
                    path = "";
                path = MediaItem.makeURLSafeOrNot(path, false);
                // A missing file falls through to return null.
                if (File.Exists(path))
                    return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            return null;
        }

        #endregion
    }
}
