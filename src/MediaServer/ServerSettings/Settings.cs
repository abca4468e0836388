using System;
using System.Net.Sockets;
using System.IO;
using System.Web;
using System.Data;
using System.Windows.Forms;

using Microsoft.Win32;

using TagLib;

using PSPMain.Media;

namespace MediaServer
{
    namespace ServerSettings
    {
        /// <summary>
        /// Holds the server settings in memory, saves them to a line-based text file, and raises
        /// ServerStatusChanged whenever most setters run.
        /// </summary>
        public class Settings
        {
            public event SettingsChangedHandler ServerStatusChanged;

            public delegate void SettingsChangedHandler(object sender, EventArgs e);

            /// <summary>
            /// Opens the per-user Run key with write access. It stays null if the key does not
            /// exist, which the startOnStartUp setter handles by creating the key.
            /// </summary>
            RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);

            private void callChangeEvent()
            {
                if (ServerStatusChanged != null)
                {
                    ServerStatusChanged(this, new EventArgs());
                }
            }

            int port = 80;
            bool pspMediaManagerEnabled = true;
            bool fileViewEnabled;
            bool wmaClearCache;
            bool importItunes;
            bool importWindows;
            bool blockRemote;
            /// <summary>
            /// Start's up the PSP Media Server when your computer boots up.
            /// </summary>
            public bool startOnStartUp
            {
                get
                {
                    try
                    {
                        if (regKey != null)
                        {
                            // Autostart counts as on if the value exists at all; its contents are
                            // not checked.
                            Object o = regKey.GetValue("PSP_Media_Server_3");

                            if (o != null)
                            {
                                return true;
                            }
                        }
                    }
                    catch { }
                    // Any registry failure reads as autostart off.
                    return false;
                }
                set
                {
                    try
                    {
                        if (value == true)
                        {
                            if (regKey == null)
                            {
                                Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                                regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                            }

                            if (regKey != null)
                            {
                                // The executable path is quoted so a path with spaces survives,
                                // and /background is passed to the process started at logon.
                                regKey.SetValue("PSP_Media_Server_3", "\"" + Application.ExecutablePath + "\" /background");
                            }
                        }
                        else
                        {
                            // When regKey is null or the value is missing, this throws, the catch
                            // below swallows it, and the change event still fires.
                            regKey.DeleteValue("PSP_Media_Server_3");
                        }
                    }
                    catch
                    {

                    }
                    callChangeEvent();
                }
            }

            /// <summary>
            /// Stores the port. With changeNow set, it restarts Program.server on the new port,
            /// stopping it first so it releases the old one.
            /// </summary>
            public void SetServerPort(int port, bool changeNow)
            {
                this.port = port;

                if (changeNow)
                {
                    Program.server.Stop();
                    Program.server.Start(port);
                }

                callChangeEvent();
            }

             /// <summary>
             /// PSP access to the device.
             /// </summary>
             public bool PSPManagerEnabled
             {
                 get { return pspMediaManagerEnabled; }
                 set
                 { 
                     pspMediaManagerEnabled = value;

                     callChangeEvent();
                 }
             }

            /// <summary>
            /// Port this PSP Media Server is listening on
            /// </summary>
            public int Port { get { return port; } }

            /// <summary>
            /// Specifies an array of all banned IP addresses.
            /// </summary>
            public string[] BannedIps { get { return banIPs; } set { banIPs = value; callChangeEvent(); } }

            /// <summary>
            /// Blocks all connections from none NAT routers. (CAUTION: You will block your self from remote connections.
            /// </summary>
            public bool BlockRomoteConnections { get { return blockRemote; } set { blockRemote = value; callChangeEvent(); } }

            /// <summary>
            /// Imports windows media player playlist files.
            /// </summary>
            public bool ImportWindowsMediaPlayer { get { return importWindows; } set { importWindows = value; callChangeEvent(); } }

            /// <summary>
            /// Imports itunes playlist files.
            /// </summary>
            public bool ImportItunes { get { return importItunes; } set { importItunes = value; callChangeEvent(); } }

             /// <summary>
            /// Sets the maximum size the Windows Media DRM plug-in will cache per session.
            /// </summary>
             public int WMAMaxCache
             {
                 get { return wmaMAxCache; }
                 set { wmaMAxCache = value; callChangeEvent(); }
             }

            /// <summary>
            /// Windows Media DRM plug-in will clear it's cache when it closes.
            /// </summary>
             public bool WMAClearCache
             {
                 get { return wmaClearCache; }
                 set { wmaClearCache = value; callChangeEvent(); }
             }

            /// <summary>
            /// Allows the enabling of the web accessable file browser
            /// </summary>
             public bool FileViewerEnabled
             {
                 get { return fileViewEnabled; }
                 set { fileViewEnabled = value; callChangeEvent(); }
             }

             /// <summary>
             /// Password that will need to be entered when viewing the FileViewer.
             /// </summary>
             public string FileVeiwerPassword
             {
                 get { return fileViewPassword; }
                 set { fileViewPassword = value; callChangeEvent(); }
             }
             
             /// <summary>
             /// Bind to RSS module. (FOR FUTURE RELESE)
             /// </summary>
             public string RSS_TITLE_ALL { get { return rss_all_title; } set { rss_all_title = value; callChangeEvent(); } }
             /// <summary>
             /// Bind to RSS module. (FOR FUTURE RELESE)
             /// </summary>
             public string RSS_TITLE_MUSIC { get { return rss_music_title; } set { rss_music_title = value; callChangeEvent(); } }
             /// <summary>
             /// Bind to RSS module. (FOR FUTURE RELESE)
             /// </summary>
             public string RSS_TITLE_PHOTO { get { return rss_photo_title; } set { rss_photo_title = value; callChangeEvent(); } }
             /// <summary>
             /// Bind to RSS module. (FOR FUTURE RELESE)
             /// </summary>
             public string RSS_TITLE_VIDEO { get { return rss_video_title; } set { rss_video_title = value; callChangeEvent(); } }

             /// <summary>
             /// These defaults are what the RSS_IMAGE getters return while the stored value is the
             /// "{(DEFAULT)}" marker.
             /// </summary>
             private string defualtrss_all_image = Application.StartupPath + "\\Images\\rssALL.png";
             private string defualtrss_music_image = Application.StartupPath + "\\Images\\rssmusic.png";
             private string defualtrss_photo_image = Application.StartupPath + "\\Images\\rssimages.png";
             private string defualtrss_video_image = Application.StartupPath + "\\Images\\rssmovies.png";

             /// <summary>
             /// Bind to RSS module. (FOR FUTURE RELESE)
             /// </summary>
             public string RSS_IMAGE_ALL { get { if (rss_all_image == "{(DEFAULT)}") return defualtrss_all_image; return rss_all_image; } set { rss_all_image = value; callChangeEvent(); } }
             /// <summary>
             /// Bind to RSS module. (FOR FUTURE RELESE)
             /// </summary>
             public string RSS_IMAGE_MUSIC { get { if (rss_music_image == "{(DEFAULT)}") return defualtrss_music_image; return rss_music_image; } set { rss_music_image = value; callChangeEvent(); } }
             /// <summary>
             /// Bind to RSS module. (FOR FUTURE RELESE)
             /// </summary>
             public string RSS_IMAGE_PHOTO { get { if (rss_photo_image == "{(DEFAULT)}") return defualtrss_photo_image; return rss_photo_image; } set { rss_photo_image = value; callChangeEvent(); } }
             /// <summary>
             /// Bind to RSS module. (FOR FUTURE RELESE)
             /// </summary>
             public string RSS_IMAGE_VIDEO { get { if (rss_video_image == "{(DEFAULT)}") return defualtrss_video_image; return rss_video_image; } set { rss_video_image = value; callChangeEvent(); } }

             string rss_all_title = "My Media";
             string rss_music_title = "My Music";
             string rss_photo_title = "My Photos";
             string rss_video_title = "My Videos";

             /// <summary>
             /// The marker is kept in the fields and written to file as-is, so a saved setting
             /// stays "default" and does not become a fixed path.
             /// </summary>
             string rss_all_image= "{(DEFAULT)}";
             string rss_music_image= "{(DEFAULT)}";
             string rss_photo_image= "{(DEFAULT)}";
             string rss_video_image= "{(DEFAULT)}";

             string username = "";

             /// <summary>
             /// OPTIONAL username to access all other features (FOR FUTURE RELESE)
             /// </summary>
             public string UserName { get { return username; } set { username = value; callChangeEvent(); } }

             string password = "";

             /// <summary>
             /// OPTIONAL password to access all other features (FOR FUTURE RELESE)
             /// </summary>
             public string Password { get { return password; } set { password = value; callChangeEvent(); } }

             string fileViewPassword = "";

             int wmaMAxCache = 20;

             string[] banIPs = new string[0];

             /// <summary>
             /// True means BannedIps is a block list; false means it is an allow list. The file
             /// stores this as "BanIPs" or "AllowIPs".
             /// </summary>
             bool blockIP = true;

             RSSSortMode mode = RSSSortMode.title;

             public enum RSSSortMode { title, artist, album, random }
            
             bool useHTTPauthenticationForRSS = false;

             /// <summary>
             /// Sets the method used for sorting the RSS feeds
             /// </summary>
             public RSSSortMode RSSMode { get { return mode; } set { mode = value; callChangeEvent(); } }

             /// <summary>
             /// True: Use HTTP  authentication for RSS. False: Allow RSS feeds from any IP address.
             /// </summary>
             public bool UseHTTPauthenticationForRSS { get { return useHTTPauthenticationForRSS; } set { useHTTPauthenticationForRSS = value; callChangeEvent(); } }

            /// <summary>
            /// Blocks the ip's provided in BannedIps or only allows ip's provided in BannedIps
            /// </summary>
            public bool BlockIP { get { return blockIP; } set { blockIP = value; callChangeEvent(); } }

            /// <summary>
            /// Reads fields in exactly the order SaveToFile writes them, one per line, so the two
            /// methods must change together. A parse error stops the load silently, and any fields
            /// already read keep their new values.
            /// </summary>
            public void LoadFromFile(string filepath)
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(filepath, FileMode.Open);

                    StreamReader sr = new StreamReader(fs);

                    // A missing file or a wrong first line leaves every setting unchanged.
                    if (sr.ReadLine() != "PSP_SETTINGS")
                    {
                        //not a PSPMediaServer Settings file.
                        sr.Close();
                        return;
                    }
                    // Anything other than "AllowIPs", including "BanIPs", selects block mode.
                    if (sr.ReadLine() == "AllowIPs")
                    {
                        blockIP = false;
                    }
                    else
                    {
                        blockIP = true;
                    }

                    // The count line sizes the array and tells the loop how many address lines
                    // follow. For example, "2" followed by two addresses fills banIPs[0] and
                    // banIPs[1].
                    banIPs = new string[int.Parse(sr.ReadLine())];

                    for (int i = 0; i < banIPs.Length; i++)
                    {
                        banIPs[i] = sr.ReadLine();
                    }

                    blockRemote = bool.Parse(sr.ReadLine());

                    // Going through the property setters raises ServerStatusChanged once per
                    // field. The lines that assign fields directly raise nothing.
                    FileVeiwerPassword = sr.ReadLine();
                    FileViewerEnabled = bool.Parse(sr.ReadLine());

                    ImportItunes = bool.Parse(sr.ReadLine());
                    ImportWindowsMediaPlayer = bool.Parse(sr.ReadLine());

                    int savedPort = int.Parse(sr.ReadLine());

                    // The server is restarted only when the saved port differs from the current
                    // one and it is already up, so an unchanged port does not bounce the listener
                    // and a load before the first Start only stores the port.
                    if (savedPort != port)
                    {
                        SetServerPort(savedPort, Program.server.IsUp);
                    }
                    PSPManagerEnabled = bool.Parse(sr.ReadLine());
                    
                    RSS_IMAGE_ALL = sr.ReadLine();
                    RSS_IMAGE_MUSIC = sr.ReadLine();
                    RSS_IMAGE_PHOTO = sr.ReadLine();
                    RSS_IMAGE_VIDEO = sr.ReadLine();

                    RSS_TITLE_ALL = sr.ReadLine();
                    RSS_TITLE_MUSIC = sr.ReadLine();
                    RSS_TITLE_PHOTO = sr.ReadLine();
                    RSS_TITLE_VIDEO = sr.ReadLine();

                    // This setter writes to the registry, so loading a file also turns autostart
                    // on or off.
                    startOnStartUp = bool.Parse(sr.ReadLine());

                    wmaClearCache = bool.Parse(sr.ReadLine());
                    WMAMaxCache = int.Parse(sr.ReadLine());

                    username = sr.ReadLine();
                    password = sr.ReadLine();

                    useHTTPauthenticationForRSS = bool.Parse(sr.ReadLine());

                    // The sort mode is stored as its integer value, where 0 is title and 3 is
                    // random. The cast does not check range, so other numbers become unnamed enum
                    // values.
                    mode = (RSSSortMode)int.Parse(sr.ReadLine());
                    sr.Close();
                }
                catch
                {
                    try
                    {
                        fs.Close();
                    }
                    catch { }
                }
            }

            /// <summary>
            /// FileMode.Create truncates any existing file. Any I/O error is swallowed, which can
            /// leave a partly written file behind.
            /// </summary>
            public void SaveToFile(string filepath)
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(filepath, FileMode.Create);

                    StreamWriter sw = new StreamWriter(fs);

                    sw.WriteLine("PSP_SETTINGS");

                    if (blockIP)
                    {
                        sw.WriteLine("BanIPs");
                    }
                    else
                    {
                        sw.WriteLine("AllowIPs");
                    }
                    // The count has to come before the addresses so that LoadFromFile knows how
                    // many lines to read.
                    sw.WriteLine(banIPs.Length);

                    foreach (string s in BannedIps)
                    {
                        sw.WriteLine(s);
                    }
                    // Booleans are written as "True"/"False", which bool.Parse accepts on load.
                    sw.WriteLine(BlockRomoteConnections);

                    sw.WriteLine(FileVeiwerPassword);
                    sw.WriteLine(FileViewerEnabled);

                    sw.WriteLine(ImportItunes);
                    sw.WriteLine(ImportWindowsMediaPlayer);

                    sw.WriteLine(Port);
                    sw.WriteLine(PSPManagerEnabled);

                    // The raw fields are written instead of the properties so the "{(DEFAULT)}"
                    // marker is kept and is not replaced by an install-specific path.
                    sw.WriteLine(rss_all_image);
                    sw.WriteLine(rss_music_image);
                    sw.WriteLine(rss_photo_image);
                    sw.WriteLine(rss_video_image);


                    sw.WriteLine(RSS_TITLE_ALL);
                    sw.WriteLine(RSS_TITLE_MUSIC);
                    sw.WriteLine(RSS_TITLE_PHOTO);
                    sw.WriteLine(RSS_TITLE_VIDEO);

                    sw.WriteLine(startOnStartUp);

                    sw.WriteLine(WMAClearCache);
                    sw.WriteLine(WMAMaxCache);

                    sw.WriteLine(username);
                    sw.WriteLine(password);

                    sw.WriteLine(useHTTPauthenticationForRSS);

                    sw.WriteLine((int)mode);
                    // Close also closes the underlying FileStream; after an exception the catch
                    // closes the FileStream instead.
                    sw.Flush();
                    sw.Close();
                }
                catch
                {
                    try
                    {
                        fs.Close();
                    }
                    catch { }
                }
            }
        }
    }
}
