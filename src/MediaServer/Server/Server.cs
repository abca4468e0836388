using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using System.IO;

namespace MediaServer.Server
{
    /// <summary>
    /// Allows the class that uses this event args to call the StatusChangedEvent on the server
    /// </summary>
    public class ServerStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a instance of the class
        /// </summary>
        /// <param name="msg">Status Message</param>
        /// <param name="serverisup">Is the server up and running</param>
        public ServerStatusChangedEventArgs(string msg, bool serverisup)
        {
            statusmsg = msg;
            isUp = serverisup;
        }
        /// <summary>
        /// Is the server up and running
        /// </summary>
        public bool isUp;
        /// <summary>
        /// Status Message
        /// </summary>
        public string statusmsg;
    }

    /// <summary>
    /// Given to the class using it to allow the class to call the ConnectionChanged
    /// </summary>
    public class ConnectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a instance of the class
        /// </summary>
        /// <param name="added">True if a connection was added</param>
        public ConnectionChangedEventArgs(bool added)
        { this.added = added; }
        /// <summary>
        /// True if a connection was added, false if one was removed
        /// </summary>
        public bool added;
    }

    public class IPChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets called when the IP changes
        /// </summary>
        /// <param name="gate">Was it the public IP</param>
        /// <param name="old">Old IP</param>
        /// <param name="newIp">New IP</param>
        public IPChangedEventArgs(bool gate, string old, string newIp)
        {
            oldIp = old;
            this.newIp = newIp;
            WasGate = gate;
        }
        /// <summary>
        /// Old IP
        /// </summary>
        public string oldIp = "";
        /// <summary>
        /// New IP
        /// </summary>
        public string newIp = "";
        /// <summary>
        /// Was it the public IP or gateway IP
        /// </summary>
        public bool WasGate;

    }


    /// <summary>
    /// The main server class
    /// </summary>
    public class Server
    {
        /// <summary>
        /// When the status changes this event is raised
        /// </summary>
        public event ServerStatusChangedHandler ServerStatusChanged;
        /// <summary>
        /// Event handler for server status changed
        /// </summary>
        /// <param name="sender">The server</param>
        /// <param name="e">server status changed event args</param>
        public delegate void ServerStatusChangedHandler(object sender, ServerStatusChangedEventArgs e);

        /// <summary>
        /// Raised with true for each accepted connection and with false for each one killed, and
        /// once more with false when the server stops.
        /// </summary>
        public delegate void ConnectionChangedHandler(object sender, ConnectionChangedEventArgs e);
        public event ConnectionChangedHandler ConnectionChanged;

        /// <summary>
        /// Raised when a read of the local address finds it changed, and when the public address
        /// is first found.
        /// </summary>
        public delegate void IPChangedHandler(object sender, IPChangedEventArgs e);
        public event IPChangedHandler IPChanged;
        
        /// <summary>
        /// Start the server using the default port
        /// </summary>
        public void Start()
        {
            Start(GlobalObjects.settings.Port);
        }
        /// <summary>
        /// Stops and kills the server
        /// </summary>
        public void Stop()
        {
            // The lock is the one the synchronized list takes, so it keeps the list from changing
            // while the loop goes through it; removal is left to the Clear after the loop.
            lock (clientArray.SyncRoot)
            {
                foreach (Thread connection in clientArray)
                {
                    // removeFromArray is false because changing the list inside the foreach would
                    // throw.
                    killConnection(connection, true, false);
                }
                clientArray.Clear();
                callConnectionChangedEvent(false);
                // Stopping the listener makes AcceptSocket throw in the listen thread, and the
                // general catch there ends that thread. There is no listener before the first Start.
                if (listener != null)
                    listener.Stop();
                callStatusChangedEvent("Stopped", false);
                started = false;
            }
        }

        /// <summary>
        /// Starts the server
        /// </summary>
        /// <param name="port">the port to run the server on</param>
        public void Start(int port)
        {
            // A second Start while already started does nothing. started stays true even when
            // listener.Start fails, so a later Start call is ignored until Stop runs.
            if (started == false)
            {
                started = true;
                // The list gets wrapped again on every start. This keeps Add from the listen
                // thread and Remove from killConnection safe to run at the same time.
                clientArray = ArrayList.Synchronized(clientArray);

                listener = new TcpListener(port);
                try
                {
                    listener.Start();
                    callStatusChangedEvent("Up and Running", true);
                    ThreadStart ts = new ThreadStart(listenForConnections);
                    listenThread = new Thread(ts);
                    listenThread.Start();



                }
                catch (SocketException ex)
                {
                    callStatusChangedEvent(ex.Message, false);
                }
            }

        }

        /// <summary>
        /// Kills the thread
        /// </summary>
        /// <param name="t">Thread that is connnected</param>
        public void killConnection(Thread t, bool abort)
        {
            // Public callers always have the thread taken out of the client list.
            killConnection(t, abort, true);
        }
        /// <summary>
        /// Kills the thread
        /// </summary>
        /// <param name="t">Thread that is connnected</param>
        private void killConnection(Thread t, bool abort, bool removeFromArray)
        {
            if (removeFromArray)
                clientArray.Remove(t);
            // The event is raised even when the thread was not in the list.
            callConnectionChangedEvent(false);
            if (abort)
                t.Abort();
        }
        /// <summary>
        /// Threaded - Listens for incoming connections
        /// </summary>
        private void listenForConnections()
        {

            try
            {
                while (true)
                {
                    // AcceptSocket blocks until a client connects. Each client then runs its own
                    // thread, which is tracked in clientArray so Stop can abort it.
                    Serverconnection newserverconnection = new Serverconnection(listener.AcceptSocket());
                    ThreadStart threadDelegate = new ThreadStart(newserverconnection.Start);
                    Thread newThread = new Thread(threadDelegate);
                    newThread.Start();
                    clientArray.Add(newThread);
                    callConnectionChangedEvent(true);


                }

            }
            catch (ThreadAbortException)
            {
                //this is our aborting request
            }
            catch (Exception)
            {
                //this is unexpected //so basically dont worry about this one
            }
        }

        /// <summary>
        /// Raises the event
        /// </summary>
        /// <param name="msg"></param>
        private void callStatusChangedEvent(string msg, bool isup)
        {
            // Stored before the event fires, so a handler that reads STATUS or IsUp sees the new
            // values.
            status = msg;
            isUp = isup;
            if (ServerStatusChanged != null)
                ServerStatusChanged(this, new ServerStatusChangedEventArgs(msg, isup));
        }
        /// <summary>
        /// Calls the connection changed event
        /// </summary>
        /// <param name="add"></param>
        private void callConnectionChangedEvent(bool add)
        {
            if (ConnectionChanged != null)
                ConnectionChanged(this, new ConnectionChangedEventArgs(add));
        }

        /// <summary>
        /// The host, with an optional ":port", that answers GET /ipecho.php with the caller's
        /// public address. The IPEchoServer entry of the program's .config file overrides it.
        /// </summary>
        public static string IPEchoServer = System.Configuration.ConfigurationManager.AppSettings["IPEchoServer"] ?? "www.dalmero.com";

        private TcpListener listener;
        private bool started;
        private Thread listenThread;
        private bool isUp;
        private string localIP;
        private string gateWayIp;
        /// <summary>
        /// True if the server is up and running, else false
        /// </summary>
        public bool IsUp
        {
            get { return isUp; }
        }

        /// <summary>
        /// The current status message of the server
        /// </summary>
        public string STATUS
        {
            get { return status; }
        }

        /// <summary>
        /// An array of all the connections currently running
        /// </summary>
        public ArrayList ClientArray
        {
            get
            {
                return clientArray;
            }
        }

        /// <summary>
        /// Returns the amount of connections that the server currently has opened
        /// </summary>
        public int AmountOfConnections
        {
            get { return clientArray.Count; }
        }
        /// <summary>
        /// Updates the local IP
        /// </summary>
        private void UpdateLocalIP()
        {
            // Only the first address the host name resolves to is used. On a machine with several
            // adapters, this may not be the one the handheld can reach.
            IPAddress[] IPArray = Dns.GetHostByName(Dns.GetHostName()).AddressList;

            if (IPArray.Length > 0)
            {
                if (localIP != IPArray[0].ToString())
                {
                    string oldIP = localIP;
                    localIP = IPArray[0].ToString();
                    callIPChangeEvent(localIP, oldIP, false);
                }
            }
        }
        /// <summary>
        /// Updates the public IP
        /// </summary>
        private void UpdateGateWayIP()
        {
            // A successful lookup is cached for the life of the object. A failed lookup leaves
            // null, so the next property read tries again.
            if (gateWayIp == null)//doesn't change so lets not update every other second
            {
                TcpClient Client = null;
                try
                {
                    Client = new System.Net.Sockets.TcpClient();
                    string[] echo = IPEchoServer.Split(':');
                    IPAddress IP = Dns.GetHostEntry(echo[0]).AddressList[0];
                    IPEndPoint EP = new IPEndPoint(IP, echo.Length > 1 ? int.Parse(echo[1]) : 80);
                    Client.Connect(EP);
                    NetworkStream ns = Client.GetStream();
                    StreamReader reader = new StreamReader(ns);
                    StreamWriter writer = new StreamWriter(ns);
                    // A hand-written HTTP/1.1 request, so that only a few lines of the reply need
                    // to be read.
                    writer.WriteLine("GET /ipecho.php HTTP/1.1");
                    writer.WriteLine("Accept: * /*;q=0.01");
                    writer.WriteLine("User-Agent: PSP_RSS_GETIP");
                    writer.WriteLine("Host: " + IPEchoServer);
                    writer.WriteLine("Accept-Language: en");
                    writer.WriteLine("Connection: Keep-Alive");
                    writer.WriteLine();
                    writer.Flush();
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { };
                    // The line after the headers is skipped, since a chunked reply puts the chunk
                    // size there. The next line is taken as the address.
                    reader.ReadLine();
                    gateWayIp = reader.ReadLine();//get the IP
                    if (gateWayIp == "")
                        gateWayIp = null;
                    else
                        callIPChangeEvent(gateWayIp, null, true);
                }
                catch
                {
                    gateWayIp = null;
                }
                try
                {
                    // Client is null if the constructor threw; that NullReferenceException is
                    // caught by the empty catch.
                    Client.Close();
                }
                catch { }
            }
        }
        /// <summary>
        /// Gets the public IP without the port
        /// </summary>
        public string GateWayIpNoPort
        {
            get
            {
                UpdateGateWayIP();
                return gateWayIp;
            }
        }
        /// <summary>
        /// Gets the public IP with the port appended
        /// </summary>
        public string GateWayIP
        {
            get
            {
                UpdateGateWayIP();
                // If the lookup failed this gives ":port" with no host.
                return gateWayIp + ":" + GlobalObjects.settings.Port;
            }
        }
        /// <summary>
        /// Gets the local IP without the port
        /// </summary>
        public string LocalIpNoPort
        {
            get
            {
                UpdateLocalIP();
                return localIP;
            }
        }
        /// <summary>
        /// Gets the local IP with the port appended
        /// </summary>
        public string LocalIp
        {
            get
            {
                UpdateLocalIP();
                return localIP + ":" + GlobalObjects.settings.Port;
            }
        }

        private void callIPChangeEvent(string newIP, string oldIP, bool isGateway)
        {
            if (IPChanged != null)
                IPChanged(this, new IPChangedEventArgs(isGateway, oldIP, newIP));
        }

        private ArrayList clientArray = new ArrayList(); //the array that contains the connectionInfo
        private string status = "E001"; //default error
    }


}
