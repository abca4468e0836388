/*
 * Starts the media server application: shows a splash form that reports progress, loads plugins,
 * builds the main GUI, runs the server on its own thread and then enters the Windows Forms message
 * loop with no main form. The public static fields let other code reach the GUI, the server and
 * the server thread.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using MediaServer.Server;

namespace MediaServer
{
    public static class Program
    {
        public static gui mainGUI = null;
        public static Server.Server server = new Server.Server();
        public static Thread serverThread = null;
        private static StartUpForm start = null;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            bool background = false;
            // Sets the working directory to the executable's folder so relative paths such as
            // "Plug_In" and "settings.dat" resolve there.
            Directory.SetCurrentDirectory(Application.StartupPath);
            //Parse Args
            foreach (string arg in args)
            {
                // /background only hides the splash form; the form is still updated and closed.
                if (arg == "/background")
                {
                    background = true;
                }
                //End if.
            }//End for.
            //Run the Program
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            start = new StartUpForm();
            if (background == false)
            { 
                start.Show(); 
            }
            start.Caption = "Loading Plugins";
            start.Value = 0;
            //Create Folders
            if (Directory.Exists("Plug_In") == false) { Directory.CreateDirectory("Plug_In"); }
            // Plugins load before the GUI is built and are initialized after the server thread
            // starts; both steps are skipped on the Win32Windows platform.
            if (Environment.OSVersion.Platform != PlatformID.Win32Windows) { GlobalObjects.LoadPlugins(); }//Load Before
            start.Caption = "Building Database";
            start.Value = 25;
            // The gui reports its database-building progress through callBack.
            mainGUI = new gui(callBack);

            start.Caption = "Initializing Server";
            start.Value = 90;
            ThreadStart threadStart = new ThreadStart(server.Start);
            serverThread = new Thread(threadStart);
            serverThread.Start();

            start.Caption = "Initializing Plugins";
            start.Value = 100;
            if (Environment.OSVersion.Platform != PlatformID.Win32Windows) { GlobalObjects.initializePlugins(); }//Load After
            //Allow double click on tray icon
            mainGUI.pspTrayIcon.MouseDoubleClick += new MouseEventHandler(pspTrayIcon_MouseDoubleClick);
            start.Close();
            if (File.Exists("settings.dat") == false)
            {
                new FirstTime().Show();
            }
            // Run with no form keeps the message loop alive after the splash form closes, until
            // Application.Exit is called.
            Application.Run();
        }

        private static void callBack(int done, int total)
        {
            // Maps done/total onto 25 to 75 of the splash bar: 50 of 100 gives 50 / 2 + 25 = 50.
            start.Value = (int)(((float)done / total) * 100) / 2 + 25;
        }

        /// <summary>
        /// Restores a minimized window and puts it back in the taskbar before activating it.
        /// </summary>
        public static void showGUI()
        {
            mainGUI.Show();
            if (mainGUI.WindowState == FormWindowState.Minimized)
            {
                mainGUI.WindowState = FormWindowState.Normal;
            }
            mainGUI.ShowInTaskbar = true;
            mainGUI.Activate();
        }

        private static void pspTrayIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            showGUI();
        }
    }
}
