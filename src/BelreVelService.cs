using System.Collections.Generic;
using System.Threading;
using System.Security.Principal;
using NetFwTypeLib;
using System.ServiceProcess;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BelreVel
{
        /// <summary>
        /// The gate: accepts client connections on LocalPort, keeps the store of bundles and relays
        /// packages and actions between the connections. All state is static, one gate a process.
        /// </summary>
        public class BelreVelService : ServiceBase
        {
            const string GateServiceName = "BelreVel";

            public static ManualResetEvent ShutdownEvent = new ManualResetEvent(false);
            /// <summary>
            /// Entry 0 is the listener entry. Changed only under ActionLock.
            /// </summary>
            public static List<GateConnection> GateConnections = new List<GateConnection>();
            public static object ActionLock = new object();
            public static ProductsDictionary KnownBundles = new ProductsDictionary();
            public static List<GateBundle> ActionBundles = new List<GateBundle>();
            public static int NewActionCount;
            public static int ActionsPerSecondCounter;
            public static BelreVelConfig Config;
            static TcpListener listener;
            static BelreVelService gate;

            public BelreVelService()
            {
                ServiceName = GateServiceName;
            }

            protected override void OnStart(string[] args)
            {
                Main();
            }

            protected override void OnStop()
            {
                StopNow();
            }

            /// <summary>
            /// Starts the gate and returns at once.
            /// </summary>
            public void Main()
            {
                gate = this;
                Config = new BelreVelConfig(true);
                ShutdownEvent.Reset();
                // Every connection's loop holds a pool thread, so the pool must not wait to grow.
                ThreadPool.SetMinThreads(64, 64);
                listener = new TcpListener(IPAddress.Any, int.Parse(Config.LocalPort));
                listener.Start();
                lock (ActionLock)
                {
                    GateConnections.Add(new GateConnection((IPEndPoint)listener.LocalEndpoint, AcceptLoop, false));
                }
                new Thread(Housekeeping) { IsBackground = true }.Start();
            }

            public void StopNow()
            {
                ShutdownEvent.Set();
                List<GateConnection> all;
                lock (ActionLock)
                {
                    all = new List<GateConnection>(GateConnections);
                    GateConnections.Clear();
                }
                foreach (GateConnection con in all)
                {
                    try
                    {
                        con.disconnect();
                    }
                    catch (Exception)
                    {
                        // The listener entry was never connected.
                    }
                }
                listener.Stop();
            }

            /// <summary>
            /// Marks the bundle local for con, as seen by con; the caller holds KnownBundles.
            /// </summary>
            public static void uSetBundleIsLocal(GateBundle gb, GateConnection con)
            {
                gb.isLocal = !con.isRemote && (gb.ActionOwner == null ? gb.isLocal : !gb.ActionOwner.isRemote);
            }

            static bool isListed(GateConnection con)
            {
                lock (ActionLock)
                {
                    return GateConnections.Contains(con);
                }
            }

            static void AcceptLoop(GateConnection entry)
            {
                TcpListener l = listener;
                while (!ShutdownEvent.WaitOne(0))
                {
                    TcpClient tcp;
                    try
                    {
                        if (!l.Pending())
                        {
                            Thread.Sleep(10);
                            continue;
                        }
                        tcp = l.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    GateConnection con = new GateConnection((IPEndPoint)tcp.Client.RemoteEndPoint, ReceiveLoop, false, Config.LocalSecurity);
                    con.Client = tcp;
                    if (!string.IsNullOrEmpty(Config.LocalSecurity))
                        con.enableEncryption();
                    lock (ActionLock)
                    {
                        GateConnections.Add(con);
                    }
                }
            }

            static void ReceiveLoop(GateConnection con)
            {
                // The connection is listed once it is connected and set up.
                for (int i = 0; !isListed(con); i++)
                {
                    if (i > 3000 || ShutdownEvent.WaitOne(10))
                        return;
                }
                while (!ShutdownEvent.WaitOne(0) && isListed(con))
                {
                    string data = "";
                    try
                    {
                        if (con.Read(ref data) == 0)
                            continue;
                    }
                    catch (DalsanoException)
                    {
                        dropConnection(con);
                        return;
                    }
                    foreach (string packet in data.Split(new string[] { "\0\0" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] items = packet.Split('\0');
                        try
                        {
                            handle(con, items[0], new List<string>(items).GetRange(1, items.Length - 1));
                        }
                        catch (Exception e)
                        {
                            if (Program.DebugMode)
                                Console.WriteLine("[{0}] {1}: {2}", con.ID, items[0], e.Message);
                        }
                    }
                }
            }

            static void handle(GateConnection con, string line, List<string> items)
            {
                int space = line.IndexOf(' ');
                string command = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? "" : line.Substring(space + 1);
                switch (command)
                {
                    case "AUTHFORACTIONS":
                        con.isActionHandler = true;
                        con.Product = rest;
                        break;
                    case "AUTH":
                        con.Product = rest;
                        break;
                    case "DISCONNECT":
                    case "RECONNECT":
                        dropConnection(con);
                        break;
                    case "TERMINATE":
                        if (Program.ConsoleMode)
                            gate.StopNow();
                        else
                            gate.Stop();
                        break;
                }
            }

            /// <summary>
            /// Closes the connection and takes it out of GateConnections.
            /// </summary>
            static void dropConnection(GateConnection con)
            {
                lock (ActionLock)
                {
                    if (!GateConnections.Remove(con))
                        return;
                }
                try
                {
                    con.Client = null;
                }
                catch (Exception)
                {
                }
            }

            static void Housekeeping()
            {
                while (!ShutdownEvent.WaitOne(1000))
                {
                }
            }

            public static bool GateService_install(string dir)
            {
                return sc(string.Format("create {0} binPath= \"{1}{2} /service\" start= auto", GateServiceName, dir, Program.ExecutableFileName));
            }

            public static bool GateService_start()
            {
                return sc("start " + GateServiceName);
            }

            public static bool GateService_stop()
            {
                return sc("stop " + GateServiceName);
            }

            public static bool GateService_uninstall()
            {
                return sc("delete " + GateServiceName);
            }

            /// <summary>
            /// Runs the service controller's command; true when it exits 0.
            /// </summary>
            static bool sc(string arguments)
            {
                try
                {
                    using (Process p = Process.Start(new ProcessStartInfo("sc", arguments) { UseShellExecute = false }))
                    {
                        p.WaitForExit();
                        return p.ExitCode == 0;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public delegate void GateConnectionReceiver(GateConnection Connection);

        /// <summary>
        /// Volatile is 0 and the config default; the config stores the chosen value.
        /// </summary>
        public enum GateMemoryManagement
        {
            Volatile = 0,
            Persistent = 1,
        }

        public enum LookupFault
        {
            Success = 0,
            Product = 1,
            Namespace = 2,
            /// <summary>
            /// Success is 0; nonzero values name the level where a lookup stopped.
            /// </summary>
            Bundle = 3,
        }

        public enum BelreVelConnectionState
        {
            Closed = 0,
            Lost = 1,
            Established = 2,
            Failed = 3,
            Connecting = 4,
            RemoteEstablished = 5,
            RemoteClosed = 6,
            Disconnected = 7,
        }
}

/// <summary>
/// Both dictionaries start null and must be assigned before use.
/// </summary>
internal class LookupTables
{
    static internal Dictionary<string, int> ProductIds;
    static internal Dictionary<string, int> NamespaceIds;
}
