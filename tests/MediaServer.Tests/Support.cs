/*
 * Tests either call the program's code in process, after Library puts its static library into a
 * known state, or start it as a separate mono process through ProgramRun. They talk to that
 * process with raw HTTP through Http and read the replies as Response objects. Make supplies temp
 * folders, media files, free ports and a one-time public-address answer. Window and UI reach the
 * main window's private members and close its modal dialogs. The assembly attribute turns off
 * parallel runs, since these helpers change static state and shared folders such as Cache.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MediaServer.ServerSettings;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MediaServer.Tests
{
    /// <summary>
    /// Media files made for a test.
    /// </summary>
    static class Make
    {
        public static string Dir(params string[] parts)
        {
            // Each call makes a new folder under the temp path from 10 hex digits of a new GUID,
            // with parts appended below it; with no parts the GUID folder itself is returned.
            string dir = Path.Combine(Path.GetTempPath(), "mst-" + Guid.NewGuid().ToString("N").Substring(0, 10), Path.Combine(parts));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Audio(string path, string title, string artist, string album)
        {
            // Makes one second of sine tone with the given tags; .wma paths get the wmav2 codec,
            // and other formats follow ffmpeg's choice from the extension.
            Run("ffmpeg", "-nostdin -loglevel error -y -f lavfi -i sine=duration=1 -metadata title=\"" + title + "\" -metadata artist=\"" + artist +
                "\" -metadata album_artist=\"" + artist + "\" -metadata album=\"" + album + "\"" + (path.EndsWith(".wma") ? " -c:a wmav2 " : " ") + "\"" + path + "\"");
            return path;
        }

        public static string Image(string path, int width, int height)
        {
            // Fills the image with one color from the width and height mod 256, so 300 by 20 gives
            // red 44, green 20 and blue 90; the extension picks PNG, GIF or BMP, and anything else
            // is saved as JPEG.
            using (Bitmap image = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(image))
                    g.Clear(Color.FromArgb(width % 256, height % 256, 90));
                image.Save(path, path.EndsWith(".png") ? ImageFormat.Png : path.EndsWith(".gif") ? ImageFormat.Gif : path.EndsWith(".bmp") ? ImageFormat.Bmp : ImageFormat.Jpeg);
            }
            return path;
        }

        public static string Text(string path, string text)
        {
            File.WriteAllText(path, text);
            return path;
        }

        public static int Run(string program, string arguments)
        {
            // Runs program without a shell and blocks until it exits, returning its exit code.
            ProcessStartInfo start = new ProcessStartInfo(program, arguments);
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released at once for the program
            // to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Points the server's public address look-up at a one-time local answer of address.
        /// </summary>
        public static TcpListener PublicAddress(string address)
        {
            TcpListener echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            // Sets the server's static echo address to this listener's port.
            Server.Server.IPEchoServer = "127.0.0.1:" + ((IPEndPoint)echo.LocalEndpoint).Port;
            // Only the first connection is answered: one chunked HTTP reply carrying address,
            // after which the client is closed.
            echo.BeginAcceptTcpClient(r =>
            {
                using (TcpClient client = echo.EndAcceptTcpClient(r))
                {
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\nb\r\n" + address + "\r\n0\r\n\r\n");
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            }, null);
            return echo;
        }

        /// <summary>
        /// A library file holding only these watch folders of type All.
        /// </summary>
        public static string LibaryWithFolders(params string[] folders)
        {
            // A PSP_LIBARY line, three 0 lines and the folder count, then each folder followed by
            // All.
            string text = "PSP_LIBARY\n0\n0\n0\n" + folders.Length + "\n";
            foreach (string folder in folders)
                text += folder + "\nAll\n";
            return text;
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times with 100 ms between, about ten seconds, and then returns the
            // condition's last result.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }

    /// <summary>
    /// Puts the program's static library back to where a fresh start has it.
    /// </summary>
    static class Library
    {
        public static void Reset(string libaryFile)
        {
            // Takes row 0 each time until the manager's table is empty.
            if (MediaLibary.FolderManager != null)
                while (MediaLibary.FolderManager.Table.Rows.Count > 0)
                    MediaLibary.FolderManager.removeFolder(MediaLibary.FolderManager.Table.Rows[0]);
            // Sets the private static mediaTable and manager fields to null, so no table or
            // manager is left from an earlier test.
            foreach (string field in new string[] { "mediaTable", "manager" })
                typeof(MediaLibary).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            MediaLibary.addedList.Clear();
            MediaLibary.removedList.Clear();
            // Points the loader at libaryFile and drops any file list read from an earlier library
            // file.
            Save_Load.FilesFromLibaryFile = null;
            Save_Load.LibaryFile = libaryFile;
        }

        public static void Build(string libaryFile)
        {
            Reset(libaryFile);
            gui.BuildDatabase(null, delegate { });
        }

        /// <summary>
        /// A fresh library whose only watch folder is dir (type All).
        /// </summary>
        public static void Folder(string dir)
        {
            // none.dat is not written here, so the build starts from no library file, and dir is
            // then added as the only watch folder.
            Build(Path.Combine(dir, "none.dat"));
            MediaLibary.FolderManager.addFolder(dir, WatchFolder.WatchFolderType.All);
        }

        public static string[] Column(string column)
        {
            // Reads under the table's lock, then sorts the values so a test can compare them
            // regardless of row order.
            lock (MediaLibary.MediaTable)
            {
                string[] values = new string[MediaLibary.MediaTable.Rows.Count];
                for (int i = 0; i < values.Length; i++)
                    values[i] = (string)MediaLibary.MediaTable.Rows[i][column];
                Array.Sort(values);
                return values;
            }
        }
    }

    /// <summary>
    /// The main window over a fresh library. Disposing it (on the thread that made it) also
    /// unhooks its device updater from the settings, which the program's one window never needs.
    /// </summary>
    class Window : IDisposable
    {
        public readonly gui Gui;

        public Window(string libaryFile)
        {
            Library.Reset(libaryFile);
            // Resets first, so the window is built over libaryFile and not over a library left by
            // an earlier test.
            Gui = new gui(delegate { });
        }

        public void Dispose()
        {
            Gui.Dispose();
            // Setting the private event field to null drops every handler on the shared settings,
            // not only this window's.
            typeof(Settings).GetField("ServerStatusChanged", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(GlobalObjects.settings, null);
        }
    }

    static class UI
    {
        public static object Call(object target, string method, params object[] args)
        {
            // Finds a private instance method by name; Invoke fails with a null reference when no
            // method has that name.
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        public static T Field<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Runs an action that opens a modal window, closes each modal window that opens, and
        /// returns their titles and texts.
        /// </summary>
        public static string ClosingModals(Action action)
        {
            StringBuilder seen = new StringBuilder();
            bool done = false;
            // Every 300 ms a second thread looks for modal forms and has each form's own thread
            // record its title and texts and then close it, which returns control to action.
            Thread closer = new Thread(delegate ()
            {
                while (!done)
                {
                    Thread.Sleep(300);
                    foreach (Form form in Application.OpenForms)
                        if (form.Modal)
                            form.BeginInvoke((MethodInvoker)delegate { seen.Append(form.Text + ": " + Texts(form) + "\n"); form.Close(); });
                }
            });
            closer.Start();
            try { action(); }
            finally { done = true; closer.Join(); }
            return seen.ToString();
        }

        public static string Texts(Control control)
        {
            // The control's text, followed depth first by the texts of all its descendants,
            // separated by spaces.
            string text = control.Text;
            foreach (Control child in control.Controls)
                text += " " + Texts(child);
            return text;
        }

        public static T Find<T>(Control control, Func<T, bool> match) where T : Control
        {
            // Depth first: each child is tested before its own children, and the first match wins;
            // null if none matches.
            foreach (Control child in control.Controls)
            {
                T found = child as T;
                if (found != null && match(found))
                    return found;
                found = Find(child, match);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    /// <summary>
    /// The program itself, started from a copy of the build output in its own folder with the
    /// settings and library file a test gives it.
    /// </summary>
    public class ProgramRun : IDisposable
    {
        /// <summary>
        /// Each run gets its own folder and a port that was free when picked.
        /// </summary>
        public readonly string Dir = Make.Dir("program");
        public readonly int Port = Make.FreePort();
        private Process process;
        private StringBuilder output = new StringBuilder();

        /// <param name="configure">Sets the saved settings; null for a first run, with none.</param>
        /// <param name="prepare">Adds to the program's folder before it starts.</param>
        public ProgramRun(Action<Settings> configure, string libary, string[] environment = null, Action<string> prepare = null)
        {
            // The tests' build output folder holds the program that is copied.
            copy(AppDomain.CurrentDomain.BaseDirectory, Dir);
            environment = environment ?? new string[0];
            if (prepare != null)
                prepare(Dir);
            if (libary != null)
                File.WriteAllText(Path("Libary.dat"), libary);
            // With configure null no settings file is written and there is no wait for the port,
            // which is how a first start is tested.
            if (configure == null)
            {
                Start(environment);
                return;
            }
            Settings settings = new Settings();
            // The port is set before configure runs, so configure can still change it.
            settings.SetServerPort(Port, false);
            configure(settings);
            settings.SaveToFile(Path("settings.dat"));
            Start(environment);
            // Tries a TCP connect for about ten seconds; the thrown message carries the program's
            // output so far.
            if (!Make.WaitFor(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch { return false; } }))
                throw new Exception("The program did not answer on port " + Port + ":\n" + Output);
        }

        public void Start(params string[] environment)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "MediaServer.exe /background");
            start.WorkingDirectory = Dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // MONO_IOMAP=all makes mono ignore case and backslashes in paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // environment holds name and value pairs, a name at each even index and its value
            // after it; an odd count throws on the last name.
            for (int i = 0; i < environment.Length; i += 2)
                start.EnvironmentVariables[environment[i]] = environment[i + 1];
            process = Process.Start(start);
            // Handlers are attached before reading begins, so no line is missed; both streams go
            // into one buffer under its lock.
            process.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public string Path(string name)
        {
            return System.IO.Path.Combine(Dir, name);
        }

        public Response Get(string path, string headers = "", string from = "127.0.0.1", string method = "GET")
        {
            // The request line, a Host header naming this port and the caller's headers, each
            // ending in CRLF, then the blank line that ends the head.
            return Http.Send(Port, method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + Port + "\r\n" + headers + "\r\n", from);
        }

        public void Stop()
        {
            // Kill throws if the process has already exited, and that is ignored; the wait is
            // capped at ten seconds.
            try { process.Kill(); } catch { }
            process.WaitForExit(10000);
        }

        public void Dispose()
        {
            Stop();
        }

        // The build output: its files and the Host and Images folders, not what other tests left.
        private static void copy(string from, string to)
        {
            // Copies the top-level files and, recursively, only folders named Host or Images;
            // File.Copy throws if a file already exists in to.
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)));
            foreach (string dir in new string[] { "Host", "Images" })
                if (Directory.Exists(System.IO.Path.Combine(from, dir)))
                    copy(System.IO.Path.Combine(from, dir), System.IO.Path.Combine(to, dir));
        }
    }

    public class Response
    {
        /// <summary>
        /// Stays 0 when no header end was found.
        /// </summary>
        public int Status;
        public string Head = "";
        public byte[] Body = new byte[0];

        public string Text
        {
            get { return Encoding.UTF8.GetString(Body); }
        }

        public string Header(string name)
        {
            // Header names are matched case-sensitively before a colon and a space; the first
            // match wins, and null is returned if none matches.
            foreach (string line in Head.Split('\n'))
                if (line.StartsWith(name + ": "))
                    return line.Substring(name.Length + 2);
            return null;
        }

        public Image Image()
        {
            return System.Drawing.Image.FromStream(new MemoryStream(Body));
        }
    }

    static class Http
    {
        public static Response Send(int port, string request, string from = "127.0.0.1")
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
                socket.Connect(IPAddress.Loopback, port);
                socket.Send(Encoding.ASCII.GetBytes(request));
                MemoryStream all = new MemoryStream();
                byte[] buffer = new byte[8192];
                int n;
                try
                {
                    // Reads until the server closes; a reset connection also ends the loop and
                    // keeps what has come so far.
                    while ((n = socket.Receive(buffer)) > 0)
                        all.Write(buffer, 0, n);
                }
                catch (SocketException) { }
                return Parse(all.ToArray());
            }
        }

        public static Response Parse(byte[] data)
        {
            Response response = new Response();
            // The server ends its header lines with the platform's new line.
            string text = Encoding.ASCII.GetString(data);
            // CRLF CRLF is used if it occurs anywhere in the data; otherwise a blank LF line is
            // used.
            string gap = text.Contains("\r\n\r\n") ? "\r\n\r\n" : "\n\n";
            int end = text.IndexOf(gap);
            if (end < 0)
                return response;
            response.Head = text.Substring(0, end).Replace("\r", "");
            // The second space-separated word of the status line, so HTTP/1.1 200 OK gives 200.
            response.Status = int.Parse(response.Head.Split(' ')[1]);
            // ASCII decoding keeps one char per byte, so end, found in text, is also the body's
            // byte offset in data.
            response.Body = new byte[data.Length - end - gap.Length];
            Array.Copy(data, end + gap.Length, response.Body, 0, response.Body.Length);
            return response;
        }
    }
}
