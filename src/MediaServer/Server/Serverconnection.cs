/*
 * Serves HTTP GET and HEAD requests arriving on one accepted socket, answering one request per
 * call to serve, while Start keeps calling it as long as the client asked for keep-alive and sends
 * more data within the wait window. serve reads the request headers into the instance fields and
 * applies the remote-connection, IP-list and password checks. It then takes the response body from
 * the first matching plugin, else from a fixed chain of built-in creators, else from a file under
 * the Host folder. Finally it writes a status line and headers, plus the whole body or a byte
 * range of it for GET. Start resets some fields between requests; the keep-alive settings, the
 * request path and the remaining request count carry over.
 */
using System;
using System.Text;
using System.Net.Sockets;
using MediaServer.ServerSettings;
using System.Threading;
using System.IO;
using System.Data.SqlClient;
using PSPMain;
using System.Windows.Forms;

namespace MediaServer.Server
{
    /// <summary>
    /// Each instance owns one client socket; all request state lives in fields, so one instance
    /// serves its requests one after another.
    /// </summary>
    class Serverconnection
    {
        /// <summary>
        /// The accepted client socket; it is closed by Start when the loop ends, or by serve on a
        /// denial or an error.
        /// </summary>
        Socket soc;
        /// <summary>
        /// Text after "User-Agent: "; the default is restored before each keep-alive request, so a
        /// request without that header is not matched to an earlier client type.
        /// </summary>
        String agent= "Unkown";
        /// <summary>
        /// Request path taken from the request line with the query removed; for static files it is
        /// later rewritten to a path beginning with "Host".
        /// </summary>
        String file = "/index.html";
        /// <summary>
        /// The raw Range header line, or "none" when the request had none.
        /// </summary>
        string range = "none";
        /// <summary>
        /// Set only by a "Connection: Keep-Alive" header and cleared on denials and errors; Start
        /// ends the connection when it is false after a request.
        /// </summary>
        bool keep_alive = false;
        /// <summary>
        /// Milliseconds Start waits for the next request; -1 means no Keep-Alive header value was
        /// parsed, and Start then uses 250.
        /// </summary>
        int keep_alive_TIME = -1;
        /// <summary>
        /// First requested byte; -1 means no range was requested.
        /// </summary>
        long startseek = -1;
        /// <summary>
        /// Last requested byte, inclusive; -1 means no range, and -2 means an open range such as
        /// "bytes=500-" that runs to the end of the body.
        /// </summary>
        long endseek = -1;
        /// <summary>
        /// Protocol token from the request line, for example "HTTP/1.1".
        /// </summary>
        string http = "";
        PSPMain.ServerEnum.HTTP_Code statusCode = PSPMain.ServerEnum.HTTP_Code.http_200_OK;
        PSPMain.ServerEnum.HTTP_Request requestCode;
        PSPMain.ServerEnum.ClientType clientType = PSPMain.ServerEnum.ClientType.Unknown;
        /// <summary>
        /// Value of the Host header, passed on to creators through ClientInfo.
        /// </summary>
        string ip = "";
        /// <summary>
        /// Query string after '?', kept only when it contains '=' after the '?'.
        /// </summary>
        string fileVars = "";
        /// <summary>
        /// Empty means the type is guessed from the file extension; "none_blank" means no
        /// Content-Type header is written.
        /// </summary>
        string ContentType = "";
        /// <summary>
        /// Remote end point as "address:port"; the address checks in serve compare against its
        /// prefix.
        /// </summary>
        string clientIP = "";
        /// <summary>
        /// Decremented once per response; the first response advertises max=100, and keep-alive is
        /// no longer offered once it reaches zero.
        /// </summary>
        int connectionsLeft = 101;
        public Serverconnection(Socket soc)
        {
            this.soc = soc;
        }
        /// <summary>
        /// Runs the request loop for this connection until keep-alive ends, then closes the socket
        /// and hands the current thread to Program.server.killConnection.
        /// </summary>
        public void Start()
        {
            try
            {
                clientIP = soc.RemoteEndPoint.ToString();
                GlobalObjects.console.writeLine(clientIP + ": has connected.", TypeOfMessage.normal);
                while (true)
                {
                    serve();
                    if (keep_alive)
                    {
                        #region force_Keep_Alive
                        // Without a usable Keep-Alive header value the wait defaults to 250 ms.
                        if (keep_alive_TIME == -1)
                            keep_alive_TIME = 250;
                        // Polls in 10 ms steps; with 250 ms this is at most 25 sleeps, and it
                        // stops as soon as the next request's bytes arrive.
                        for (int i = keep_alive_TIME; i > 0; i -= 10)
                        {
                            if (soc.Available > 0)
                                break;
                            Thread.Sleep(10);
                            if (soc.Available > 0)
                                break;
                        }

                        // No data within the wait window ends the connection, even though
                        // keep-alive was requested.
                        if (soc.Available <= 0)
                            break;
                        // Resets the per-request fields before the next serve; requestCode goes
                        // back to GET so that a HEAD does not carry over to the next request.
                        agent = "Unkown";
                        startseek = -1;
                        endseek = -1;
                        this.range = "none";
                        http = "";
                        statusCode = PSPMain.ServerEnum.HTTP_Code.http_200_OK;
                        requestCode = PSPMain.ServerEnum.HTTP_Request.http_GET;
                        fileVars = "";
                        this.ContentType = "";
                        #endregion
                    }
                    else
                        break;
                }

                try
                {
                    soc.Close();
                }
                catch
                {
                }
                GlobalObjects.console.writeLine("Connection for " + clientIP + " has been terminated", TypeOfMessage.normal);
                // Runs only on a normal loop exit; after a thread abort, only the socket is
                // closed.
                Program.server.killConnection(Thread.CurrentThread, false);
            }
            catch (ThreadAbortException)
            {
                try
                {
                    soc.Close();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Handles one request: it parses the headers, runs the access checks, builds a body
        /// stream, then writes the headers and, for GET, the body. Denials and errors close the
        /// socket and clear keep_alive so Start stops looping.
        /// </summary>
        private void serve()
        {
            Stream body = null;
            System.IO.Directory.SetCurrentDirectory(Application.StartupPath); //Code sa svaki URL za Thread baca na Home Direktorijum!!!!!!
            // do all the webserver stuff here!
            NetworkStream netStream = new NetworkStream(soc);
            // Headers and body are both written through this BinaryWriter on the socket's
            // NetworkStream.
            BinaryWriter outStream = new BinaryWriter(netStream);
            StreamReader inStream = new StreamReader(netStream);
            string redirectLocation = "";
            string user = "";
            string pass = "";
            try
            {
                String strLine;
                bool select = false;
                // Header lines are read until the blank line that ends the request head.
                while ((strLine = inStream.ReadLine()) != null)
                {
                    if (strLine == "")
                        break;
                    // Each header is echoed to the console except the Authorization line, which
                    // carries credentials.
                    if (!strLine.ToUpper().StartsWith("AUTHORIZATION"))
                        System.Console.WriteLine(strLine);
                    if (strLine.ToUpper().StartsWith("GET") ||
                        strLine.ToUpper().StartsWith("HEAD"))
                    {
                        if (strLine.ToUpper().StartsWith("HEAD"))
                        {
                            requestCode = PSPMain.ServerEnum.HTTP_Request.http_HEAD;

                        }
                        // Splits the request line on spaces: for "GET /a?x=1 HTTP/1.1", first is 3
                        // and last is 10, so file becomes "/a?x=1" and http becomes "HTTP/1.1".
                        int first = strLine.IndexOf(" ", 1);
                        int last = strLine.IndexOf(" ", first + 1);
                        file = strLine.Substring(first + 1, last - first - 1);
                        if (!file.StartsWith("/"))
                            file = "/" + file;
                        // A query containing '=' is kept in fileVars ("/a?x=1" gives file "/a" and
                        // fileVars "x=1"); a query without '=' ("/a?foo") is simply dropped.
                        if (file.IndexOf("?") > 0 && file.IndexOf("=", file.IndexOf("?") + 1) > 0)
                        {
                            fileVars = file.Substring(file.IndexOf("?"));
                            fileVars = fileVars.Substring(1);
                            file = file.Substring(0, file.IndexOf("?"));
                        }
                        else if (file.IndexOf("?") > 0 && file.IndexOf("=", file.IndexOf("?") + 1) <= 0)
                        {
                            file = file.Substring(0, file.IndexOf("?"));
                        }
                        http = strLine.Substring(last + 1);
                        select = true;
                    }
                    else if (strLine.ToUpper().StartsWith("USER-AGENT"))
                    {
                        int first = strLine.ToUpper().IndexOf("USER-AGENT");
                        // The offset 10 + 2 skips "User-Agent" plus ": ".
                        agent = strLine.Substring(first + 10 + 2);
                    }
                    else if (strLine.ToUpper().StartsWith("RANGE"))
                    {
                        // GET with Range becomes 206; the offset 13 is the length of "Range:
                        // bytes=", so "Range: bytes=100-199" gives startseek 100 and endseek 199,
                        // and "bytes=500-" gives endseek -2.
                        range = strLine;
                        if (requestCode == PSPMain.ServerEnum.HTTP_Request.http_GET)
                            statusCode = PSPMain.ServerEnum.HTTP_Code.http_206_PartialContent;
                        string temp = range.Substring(13, range.IndexOf("-") - 13);
                        startseek = Int64.Parse(temp);
                        if (range.IndexOf("-") + 1 < range.Length)
                        {
                            temp = range.Substring(range.IndexOf("-") + 1);
                            endseek = Int64.Parse(temp);
                        }
                        else
                            endseek = -2;

                    }
                    else if (strLine.ToUpper().StartsWith("HOST"))
                    {

                        // Substring(6) drops "Host: ".
                        ip = strLine.Substring(6);
                    }
                    else if (strLine.ToUpper().StartsWith("KEEP-ALIVE"))
                    {
                        // Substring(12) drops "Keep-Alive: "; if the value is not a number,
                        // TryParse sets keep_alive_TIME to 0 and Start then waits no time.
                        Int32.TryParse(strLine.Substring(12), out keep_alive_TIME);

                    }
                    else if (strLine.ToUpper().StartsWith("CONNECTION"))
                    {
                        string type = "";
                        // Substring(12) drops "Connection: "; only the exact value keep-alive, in
                        // any case, enables keep_alive.
                        type = strLine.Substring(12).ToUpper();

                        if (type == "KEEP-ALIVE")
                            this.keep_alive = true;

                    }
                    else if (strLine.ToUpper().StartsWith("AUTHORIZATION: BASIC "))
                    {
                        // The Basic credential is base64 of "user:pass"; decode failures leave
                        // result empty, so user and pass stay empty.
                        String decode = strLine.Substring("AUTHORIZATION: BASIC ".Length);
                        String result = "";

                        try
                        {
                            byte[] decodedBytes = Convert.FromBase64String(decode);
                            result = Encoding.UTF8.GetString(decodedBytes);
                        }
                        catch (Exception ex)
                        {
                        }
                        // The split is at the first ':', so a password may itself contain ':'.
                        if (result.IndexOf(':') != -1)
                        {
                            try
                            {
                                user = result.Substring(0, result.IndexOf(':'));
                                pass = result.Substring(result.IndexOf(':') + 1);
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                    }
                    // Request line must come first; if the first line is not GET or HEAD, serve
                    // returns without writing any response.
                    if (!select)
                        return;
                }
                // Decoding happens after the query split, so an encoded "%3F" stays part of the
                // path rather than starting a query.
                file = System.Web.HttpUtility.UrlDecode(file,Encoding.UTF8);
                if (GlobalObjects.settings.BlockRomoteConnections)
                {
                    if (!clientIP.StartsWith("127.0.0.1:") && !clientIP.StartsWith(Program.server.LocalIpNoPort + ":"))
                    {
                        keep_alive = false;
                        soc.Close();
                        GlobalObjects.console.writeLine(clientIP + ": Was denied acces to the server. E002", TypeOfMessage.important);

                        return;

                    }
                }

                if (GlobalObjects.settings.BlockIP)
                {
                    // Each entry is compared as a prefix of "address:port".
                    foreach (string str in GlobalObjects.settings.BannedIps)
                    {
                        if (clientIP.StartsWith(str))
                        {
                            keep_alive = false;
                            soc.Close();
                            GlobalObjects.console.writeLine(clientIP + ": Was denied acces to the server. E008", TypeOfMessage.important);
                            return;
                        }
                    }
                }
                else
                {
                    bool found = false;
                    foreach (string str in GlobalObjects.settings.BannedIps)
                    {
                        if (clientIP.StartsWith(str))
                        {
                            found = true;
                            break;

                        }
                    }
                    if (!found)
                    {
                        keep_alive = false;
                        soc.Close();
                        GlobalObjects.console.writeLine(clientIP + ": Was denied acces to the server. E009", TypeOfMessage.important);
                        return;
                    }
                }
                if (requestCode == PSPMain.ServerEnum.HTTP_Request.http_HEAD)
                    GlobalObjects.console.writeLine(clientIP + ": requested file info for file, " + file);
                else
                    GlobalObjects.console.writeLine(clientIP + ": requested file, " + file);



                #region Agent behavior, chose perfect behavior
                // Client type comes from User-Agent substrings; an agent matching none of them
                // keeps the previous value of clientType.
                if (agent.Contains("Zune"))
                {
                    clientType = PSPMain.ServerEnum.ClientType.Zune;
                }
                else if (agent.Contains("MSIE") || agent.Contains("Firefox") || (agent.Contains("Opera") && !agent.Contains("Nitro")))
                {
                    clientType = PSPMain.ServerEnum.ClientType.PC;
                }
                else if (agent.Contains("PlayStation Portable"))
                {
                    clientType = PSPMain.ServerEnum.ClientType.PSP;
                }
                bool passNoValid = false;
                // Credentials are required when either the configured user name or the password is
                // non-empty, and both must then match the Basic header exactly.
                if (GlobalObjects.settings.UserName != "" || GlobalObjects.settings.Password != "")
                {
                    if (user != GlobalObjects.settings.UserName || pass != GlobalObjects.settings.Password)
                    {
                        passNoValid = true;
                    }
                }
                if (passNoValid)
                {
                    // As a fallback, a "pass" query argument equal to base64 of
                    // "UserName:Password" is accepted in place of the HTTP header.
                    if (!GlobalObjects.settings.UseHTTPauthenticationForRSS)
                    {
                        PSPMain.ClientInfo info = makeInfo();
                        if (info.getFileArg("pass") == Convert.ToBase64String(Encoding.UTF8.GetBytes(GlobalObjects.settings.UserName + ":" + GlobalObjects.settings.Password)))
                        {
                            passNoValid = false;
                        }
                    }
                }
                if (passNoValid)
                    statusCode = PSPMain.ServerEnum.HTTP_Code.http_401_Unauthorized;
                #endregion
                #region Write Header
                // The ClientInfo snapshot is passed by ref so a creator can set status, redirect,
                // content type and client kind, which are copied back afterwards.
                PSPMain.ClientInfo clientInfo = makeInfo();
                // Plugins are skipped on the Win32Windows platform and for unauthorized requests;
                // the first plugin whose CreatesFile accepts the path supplies the body.
                if (System.Environment.OSVersion.Platform != System.PlatformID.Win32Windows && statusCode != PSPMain.ServerEnum.HTTP_Code.http_401_Unauthorized)
                {
                    for (int i = 0; i < GlobalObjects.plugins.Length; i++)
                    {
                        if (GlobalObjects.plugins[i] != null)
                        {
                            if (GlobalObjects.plugins[i].plugin != null)
                            {
                                if (GlobalObjects.plugins[i].plugin as PSPMain.ICreateFilePlugin != null)
                                {
                                    if (((PSPMain.ICreateFilePlugin)(GlobalObjects.plugins[i].plugin)).CreatesFile(file))
                                    {
                                        body = ((PSPMain.ICreateFilePlugin)(GlobalObjects.plugins[i].plugin)).CreateFile(ref clientInfo);
                                        statusCode = clientInfo.StatusCode;
                                        redirectLocation = clientInfo.RedirectLocation;
                                        ContentType = clientInfo.ContentType;
                                        clientType = clientInfo.ClientKind;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // do the file creators
                if (body == null && statusCode != PSPMain.ServerEnum.HTTP_Code.http_302 && statusCode != PSPMain.ServerEnum.HTTP_Code.http_500_InternalError && statusCode != PSPMain.ServerEnum.HTTP_Code.http_401_Unauthorized)
                {
                    // Built-in creators are tried in this fixed order; each test and each creation
                    // uses a fresh instance, and the first match wins.
                    if (new GetMedia.Get().CreatesFile(file))
                        body = new GetMedia.Get().CreateFile(ref clientInfo);
                    else if (new MakeXML.Make().CreatesFile(file))
                        body = new MakeXML.Make().CreateFile(ref clientInfo);
                    else if (new WMAToMP3.WMAToMp3().CreatesFile(file))
                        body = new WMAToMP3.WMAToMp3().CreateFile(ref clientInfo);
                    else if (new MediaServer.RSSIcons.Icons().CreatesFile(file))
                        body = new MediaServer.RSSIcons.Icons().CreateFile(ref clientInfo);
                    else if (new MediaServer.PlayLists.PlayRSSCreator().CreatesFile(file))
                        body = new MediaServer.PlayLists.PlayRSSCreator().CreateFile(ref clientInfo);
                    else if (new MediaServer.PhotoViewer.PhotoViewer().CreatesFile(file))
                        body = new MediaServer.PhotoViewer.PhotoViewer().CreateFile(ref clientInfo);
                    else if (new MediaServer.File_Viewer.fileViewer().CreatesFile(file))
                        body = new MediaServer.File_Viewer.fileViewer().CreateFile(ref clientInfo);
                    else if (new MediaServer.InternalFileCreators.MusicDown.MusicDown().CreatesFile(file))
                        body = new MediaServer.InternalFileCreators.MusicDown.MusicDown().CreateFile(ref clientInfo);
                    else if (new MediaServer.InternalFileCreators.Flash.GetFlash().CreatesFile(file))
                        body = new MediaServer.InternalFileCreators.Flash.GetFlash().CreateFile(ref clientInfo);


                    // These are copied back even when no creator matched; clientInfo then still
                    // holds the values from makeInfo, so the fields are unchanged.
                    statusCode = clientInfo.StatusCode;
                    redirectLocation = clientInfo.RedirectLocation;
                    ContentType = clientInfo.ContentType;
                    clientType = clientInfo.ClientKind;
                }
                // READ THE FILE!!
                string folderPass = null;
                string folderUser = null;
                // The static file route runs only when no plugin or creator produced a body and
                // the status is not a redirect, an error or a denial.
                if (body == null && statusCode != PSPMain.ServerEnum.HTTP_Code.http_302 && statusCode != PSPMain.ServerEnum.HTTP_Code.http_500_InternalError && statusCode != PSPMain.ServerEnum.HTTP_Code.http_401_Unauthorized)
                {
                    // Paths are relative to the startup directory set at the top of serve:
                    // "/music/" maps to "Host/music/index.html", and "/a.mp3" maps to
                    // "Host/a.mp3".
                    if (file.EndsWith("/"))
                        file = "Host" + file + "index.html";
                    else
                        file = "Host" + file;
                    if (file.Contains(".."))
                    {
                        // A path containing ".." is served only if it resolves inside the Host
                        // folder; otherwise the socket is closed without a response.
                        bool isSafe = checkIfFilePathIsSafe(file);
                        if (!isSafe)
                        {
                            // Get LOST!
                            GlobalObjects.console.writeLine(soc.RemoteEndPoint + ": Was denied acces to the server. For security reasons. E003", TypeOfMessage.important);
                            soc.Close();
                            keep_alive = false;
                            return;
                        }

                    }
                    if (new FileInfo(file).Exists)
                    {
                        // A password.txt next to the file protects the whole folder: line one is
                        // the user, line two the password. If the file cannot be read or is empty,
                        // both stay "<NOACCESS>", which later forces 401.
                        if (System.IO.File.Exists(new FileInfo(file).Directory + "\\password.txt"))
                        {
                            folderUser = "<NOACCESS>";
                            folderPass = "<NOACCESS>";
                            try
                            {
                                StreamReader temp = new System.IO.StreamReader(new FileStream(new FileInfo(file).Directory + "\\password.txt", FileMode.Open, FileAccess.Read, FileShare.Read));
                                if (!temp.EndOfStream)
                                    folderUser = temp.ReadLine();
                                if (!temp.EndOfStream)
                                    folderPass = temp.ReadLine();
                                temp.Close();
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        body = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    }
                    else
                    {
                        // A missing file is answered with Host/404.html and status 404, and
                        // "none_blank" suppresses the Content-Type header.
                        body = new System.IO.FileStream("Host/404.html", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                        statusCode = PSPMain.ServerEnum.HTTP_Code.http_404_FileNotFound;
                        ContentType = "none_blank";
                    }
                }

                if (body == null)
                {
                    // Redirects, errors and denials produce no body, so an empty stream gives
                    // Content-Length 0.
                    body = new MemoryStream();
                }
                // Clamps the range end to the last byte: for a body of 1000 bytes, "bytes=0-5000"
                // gives endseek 999.
                if (statusCode != PSPMain.ServerEnum.HTTP_Code.http_302 && statusCode != PSPMain.ServerEnum.HTTP_Code.http_500_InternalError && statusCode != PSPMain.ServerEnum.HTTP_Code.http_401_Unauthorized)
                    if (endseek >= body.Length)
                        endseek = body.Length - 1;
                MemoryStream Header = new MemoryStream();
                StreamWriter HeaderWriter = new StreamWriter(Header);
                // The folder password check comes after the file is opened, so a failed check
                // replaces that body below with the 401 text.
                if (folderUser != null)
                {
                    if (folderUser == "<NOACCESS>")
                    {
                        statusCode = PSPMain.ServerEnum.HTTP_Code.http_401_Unauthorized;
                    }
                    else if (folderUser != user || folderPass != pass)
                    {
                        statusCode = PSPMain.ServerEnum.HTTP_Code.http_401_Unauthorized;
                    }
                }
                #region Writing header file for the client
                String statusText = "";
                if (statusCode == PSPMain.ServerEnum.HTTP_Code.http_200_OK)
                    statusText = " OK";
                else if (statusCode == PSPMain.ServerEnum.HTTP_Code.http_206_PartialContent)
                    statusText = " Partial Content";
                else if (statusCode == PSPMain.ServerEnum.HTTP_Code.http_404_FileNotFound)
                    statusText = " Not Found";
                else if (statusCode == PSPMain.ServerEnum.HTTP_Code.http_500_InternalError)
                {
                    statusText = " Internal Server Error";
                    // An internal error always ends the connection after this response.
                    keep_alive = false;
                }
                else if (statusCode == PSPMain.ServerEnum.HTTP_Code.http_302)
                    statusText = " Found";
                else if (statusCode == PSPMain.ServerEnum.HTTP_Code.http_401_Unauthorized)
                {
                    statusText = " Unauthorized";
                }

                // The status number is the numeric value of the statusCode enum, followed by the
                // reason text chosen above.
                HeaderWriter.WriteLine("HTTP/1.1 " + ((int)statusCode) + statusText);
                HeaderWriter.WriteLine("Date: " + getHTTPDate());
                HeaderWriter.WriteLine("Server: PSP_Media_Server");
                if (statusCode == PSPMain.ServerEnum.HTTP_Code.http_401_Unauthorized)
                {
                    // On 401 the body is replaced by the text "Unauthorized" and the range is
                    // cleared, so the whole short body is sent and its length is used.
                    HeaderWriter.WriteLine("WWW-Authenticate: Basic realm=\"PSP_Media\"");
                    if (body != null)
                        body.Close();
                    body = new MemoryStream();
                    StreamWriter fw = new StreamWriter(body);
                    fw.WriteLine("Unauthorized");
                    fw.Flush();
                    startseek = -1;
                    endseek = -1;

                }
                // A 302 response carries only a Location header; the other statuses get
                // Last-Modified, Accept-Ranges and Content-Length.
                if (statusCode != PSPMain.ServerEnum.HTTP_Code.http_302)
                {
                    HeaderWriter.WriteLine("Last-Modified: " + getHTTPFileDate(file));
                    HeaderWriter.WriteLine("Accept-Ranges: bytes");
                    if (statusCode == PSPMain.ServerEnum.HTTP_Code.http_206_PartialContent)
                    {
                        // An open range ends at the last byte; "bytes=100-199" on a 1000-byte body
                        // gives Content-Length 100 and "Content-Range: bytes 100-199/1000".
                        if (endseek == -2)
                            endseek = body.Length - 1;
                        HeaderWriter.WriteLine("Content-Length: " + (endseek - startseek + 1));
                        HeaderWriter.WriteLine("Content-Range: bytes " + startseek + "-" + endseek + "/" + body.Length);
                    }
                    else
                        HeaderWriter.WriteLine("Content-Length: " + body.Length);
                    if (ContentType == "" && ContentType != "none_blank")
                    {


                        // The extension is the text after the last '.'; with no '.', LastIndexOf
                        // returns -1 and the whole path is looked up. A null result writes no
                        // Content-Type.
                        MediaServer.ServerSettings.ContentType c = MediaServer.ServerSettings.ContentType.GetType(file.Substring(file.LastIndexOf('.') + 1));
                        if (c != null)
                            ContentType = c.content_type;

                    }
                    if (ContentType != "" && ContentType != "none_blank")
                        HeaderWriter.WriteLine("Content-Type: " + ContentType);
                }
                else
                    HeaderWriter.WriteLine("Location: " + redirectLocation);

                // The Keep-Alive max header reports the number of requests still allowed on this
                // connection.
                connectionsLeft--;
                if (keep_alive && connectionsLeft > 0)
                {
                    HeaderWriter.WriteLine("Keep-Alive: timeout=15, max=" + (connectionsLeft));
                    HeaderWriter.WriteLine("Connection: Keep-Alive");
                }
                else
                {
                    HeaderWriter.WriteLine("Connection: close");
                }

                // The blank line ends the headers; they are collected in memory and sent in a
                // single write before any body bytes.
                HeaderWriter.WriteLine("");
                HeaderWriter.Flush();
                outStream.Write(Header.ToArray());
                outStream.Flush();
                #endregion
                #endregion
                #region write Body
                // HEAD gets the headers only; its body stream is just closed.
                if (requestCode == PSPMain.ServerEnum.HTTP_Request.http_GET)
                {
                    // length ends up as the byte count to send: a range 100-199 gives 99 and then
                    // 100 after the +1, and a full body of 1000 bytes gives 999 and then 1000.
                    long length = 0;
                    if (endseek >= 0)
                        length = endseek - startseek;
                    else
                        length = body.Length - 1;
                    if (startseek > 0)
                        body.Seek(startseek, SeekOrigin.Begin);
                    else
                        body.Seek(0, SeekOrigin.Begin);
                    long innerLength = 0;
                    int bufferSize = 512;
                    length += 1;
                    byte[] temp = null;
                    // Sends up to 512-byte chunks: for 1100 bytes the chunks are 512, 512 and 76,
                    // and the next pass computes 0 and stops.
                    while (true)
                    {
                        int readLength;
                        if ((bufferSize + innerLength) <= length)
                        {
                            readLength = bufferSize;
                        }
                        else
                        {
                            readLength = (int)-(innerLength - length);
                            if (readLength <= 0)
                                break;
                        }
                        innerLength += readLength;
                        temp = new byte[readLength];
                        for (int i = 0; i < readLength; i++)
                        {

                            // Bytes are read one at a time with ReadByte to fill each chunk.
                            temp[i] = (byte)body.ReadByte();

                        }
                        outStream.Write(temp);
                        outStream.Flush();
                    }

                    outStream.Flush();

                    HeaderWriter.Close();
                    body.Close();

                }
                else
                    body.Close();
                #endregion
            }
            catch (IOException ioex)
            {
                GlobalObjects.console.writeLine("An IO error has occured: " + ioex.Message, TypeOfMessage.medium);
                try
                {
                    soc.Close();
                    body.Close();
                }
                catch
                {
                }
                keep_alive = false;
            }
            catch (ThreadAbortException)
            {
                try
                {
                    soc.Close();
                    body.Close();
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                GlobalObjects.console.writeLine("An error has occured: " + ex.Message, TypeOfMessage.medium);
                try
                {
                    soc.Close();
                    body.Close();
                }
                catch
                {
                }
                keep_alive = false;
            }
        }
        /// <summary>
        /// Returns true only if the path resolves to the Host folder itself or to something beneath
        /// it. For example, "Host/../secret.txt" resolves beside Host and returns false.
        /// </summary>
        private bool checkIfFilePathIsSafe(String file)
        {
            if (file.StartsWith("/"))
                file = file.Substring(1);
            // Both paths are resolved against the current directory, which serve sets to the
            // startup path.
            string root = Path.GetFullPath("Host").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(file).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                return true;
            // The appended separator keeps a sibling such as "Host2" from passing as being under
            // "Host"; the comparison ignores case.
            return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Builds a ClientInfo from the current field values; callers must make it after the
        /// headers and the client type are set.
        /// </summary>
        private PSPMain.ClientInfo makeInfo()
        {
            return new PSPMain.ClientInfo(agent, file, fileVars, ContentType, ip, clientIP, MediaLibary.MediaTable, statusCode, clientType);
        }
        /// <summary>
        /// Formats the current UTC time in the HTTP date form "Day, DD Mon YYYY HH:MM:SS GMT", used
        /// for the Date header.
        /// </summary>
        public String getHTTPDate()
        {
            DateTime date = DateTime.Now;
            date = date.ToUniversalTime();
            string month = "";
            // Month is always 1 to 12, so the default case is never reached.
            switch (date.Month)
            {
                case 1:
                    month = "Jan";
                    break;
                case 2:
                    month = "Feb";
                    break;
                case 3:
                    month = "Mar";
                    break;
                case 4:
                    month = "Apr";
                    break;
                case 5:
                    month = "May";
                    break;
                case 6:
                    month = "Jun";
                    break;
                case 7:
                    month = "Jul";
                    break;
                case 8:
                    month = "Aug";
                    break;
                case 9:
                    month = "Sep";
                    break;
                case 10:
                    month = "Oct";
                    break;
                case 11:
                    month = "Nov";
                    break;
                case 12:
                    month = "Dec";
                    break;
                default:
                    month = "Jan";
                    break;

            }
            // PadLeft(2).Replace(" ", "0") zero-pads each field, so 5 becomes "05"; the day name
            // is the first three letters of the DayOfWeek name.
            return date.DayOfWeek.ToString().Substring(0, 3) + ", " + date.Day.ToString().PadLeft(2).Replace(" ", "0") + " " + month + " " + date.Year.ToString() + " " + date.Hour.ToString().PadLeft(2).Replace(" ", "0") + ":" + date.Minute.ToString().PadLeft(2).Replace(" ", "0") + ":" + date.Second.ToString().PadLeft(2).Replace(" ", "0") + " " + "GMT";
        }
        /// <summary>
        /// Same format as getHTTPDate, but for the file's last write time. When the response came
        /// from a creator, file is still the request path, so the current time is used unless that
        /// path exists relative to the current directory.
        /// </summary>
        public String getHTTPFileDate(String file)
        {
            DateTime date;
            if (System.IO.File.Exists(file))
                date = System.IO.File.GetLastWriteTime(file);
            else
                date = DateTime.Now;
            date = date.ToUniversalTime();
            string month = "";
            switch (date.Month)
            {
                case 1:
                    month = "Jan";
                    break;
                case 2:
                    month = "Feb";
                    break;
                case 3:
                    month = "Mar";
                    break;
                case 4:
                    month = "Apr";
                    break;
                case 5:
                    month = "May";
                    break;
                case 6:
                    month = "Jun";
                    break;
                case 7:
                    month = "Jul";
                    break;
                case 8:
                    month = "Aug";
                    break;
                case 9:
                    month = "Sep";
                    break;
                case 10:
                    month = "Oct";
                    break;
                case 11:
                    month = "Nov";
                    break;
                case 12:
                    month = "Dec";
                    break;
                default:
                    month = "Jan";
                    break;

            }
            return date.DayOfWeek.ToString().Substring(0, 3) + ", " + date.Day.ToString().PadLeft(2).Replace(" ", "0") + " " + month + " " + date.Year.ToString() + " " + date.Hour.ToString().PadLeft(2).Replace(" ", "0") + ":" + date.Minute.ToString().PadLeft(2).Replace(" ", "0") + ":" + date.Second.ToString().PadLeft(2).Replace(" ", "0") + " " + "GMT";
        }
    }
}
