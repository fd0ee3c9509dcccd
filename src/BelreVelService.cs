/*
 * Runs the gate either as a Windows service or from the console. Main loads the config and, when
 * memory is persistent, the stored bundles, then starts a TCP listener and a Housekeeping thread
 * that runs about once a second. Each accepted socket gets a GateConnection with its own receive
 * thread, which splits the data into packets for handle. handle updates the shared KnownBundles
 * store through put, del and head, answers get, and fans changes out with publish. Action handlers
 * claim the bundles they hold, and dispatch sends queued actions to each bundle's connected owner,
 * while Housekeeping opens remote links per product, gathers statistics and flushes memory.
 */
using System.Collections.Generic;
using System.Threading;
using System.Security.Principal;
using NetFwTypeLib;
using System.ServiceProcess;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;

namespace BelreVel
{
        /// <summary>
        /// The gate: accepts client connections on LocalPort, keeps the store of bundles and relays
        /// packages and actions between the connections. All state is static, one gate a process.
        /// </summary>
        public class BelreVelService : ServiceBase
        {
            /// <summary>
            /// Used both as ServiceName and in the sc commands, so install, start, stop and delete
            /// all address this service.
            /// </summary>
            const string GateServiceName = "BelreVel";

            /// <summary>
            /// Set by StopNow and polled by every loop here and by the console loop in Program;
            /// Main resets it so the gate can start again.
            /// </summary>
            public static ManualResetEvent ShutdownEvent = new ManualResetEvent(false);
            /// <summary>
            /// Entry 0 is the listener entry. Changed only under ActionLock.
            /// </summary>
            public static List<GateConnection> GateConnections = new List<GateConnection>();
            /// <summary>
            /// Guards GateConnections, ActionBundles and NewActionCount, along with the ownership
            /// changes made in claim and dropConnection.
            /// </summary>
            public static object ActionLock = new object();
            /// <summary>
            /// The store is keyed by product, then namespace, then name, as summarize walks it; the
            /// dictionary also serves as its own lock object.
            /// </summary>
            public static ProductsDictionary KnownBundles = new ProductsDictionary();
            /// <summary>
            /// Bundles with pending actions; dispatch drops a bundle once its ActionLog is null or
            /// empty.
            /// </summary>
            public static List<GateBundle> ActionBundles = new List<GateBundle>();
            /// <summary>
            /// dispatch lowers this by one for each action it sends.
            /// </summary>
            public static int NewActionCount;
            /// <summary>
            /// The per-second counters are added to with Interlocked, then read and zeroed by
            /// summarize on each Housekeeping pass.
            /// </summary>
            public static int ActionsPerSecondCounter;
            static int IncomingPackagesPerSecondCounter;
            static int OutgoingPackagesPerSecondCounter;
            static int IncomingHeadsPerSecondCounter;
            /// <summary>
            /// Built in Main with write access, so it is saved on load, after SET_CONFIG and when
            /// it is collected.
            /// </summary>
            public static BelreVelConfig Config;
            static TcpListener listener;
            /// <summary>
            /// The outgoing link to the remote gate, by product.
            /// </summary>
            static Dictionary<string, GateConnection> RemoteLinks = new Dictionary<string, GateConnection>();
            /// <summary>
            /// The running instance, kept so that TERMINATE can stop it from a receive thread.
            /// </summary>
            static BelreVelService gate;

            public BelreVelService()
            {
                ServiceName = GateServiceName;
            }

            protected override void OnStart(string[] args)
            {
                Main();
            }

            /// <summary>
            /// StopNow also runs on the console's ESC key and on TERMINATE in console mode.
            /// </summary>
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
                // Reads the config file and, because write access is granted, saves it back at
                // once.
                Config = new BelreVelConfig(true);
                // Reset so that a start after StopNow does not find the event already set.
                ShutdownEvent.Reset();
                lock (KnownBundles)
                {
                    KnownBundles.Clear();
                }
                lock (ActionLock)
                {
                    ActionBundles.Clear();
                    NewActionCount = 0;
                    ActionsPerSecondCounter = IncomingPackagesPerSecondCounter = OutgoingPackagesPerSecondCounter = IncomingHeadsPerSecondCounter = 0;
                }
                // Stored bundles are read before the listener starts, so the first clients already
                // find them.
                if (Config.MemoryManagement == GateMemoryManagement.Persistent)
                    loadMemory();
                // Listens on all IPv4 addresses; a LocalPort that is not a number throws here and
                // the gate does not start.
                listener = new TcpListener(IPAddress.Any, int.Parse(Config.LocalPort));
                listener.Start();
                lock (ActionLock)
                {
                    // The listener's own entry goes in first, at index 0, which is why Program
                    // shows Count-1 connected; AcceptLoop is passed as its receiver.
                    GateConnections.Add(new GateConnection((IPEndPoint)listener.LocalEndpoint, AcceptLoop, false));
                }
                // A background thread, so it does not keep the process alive.
                new Thread(Housekeeping) { IsBackground = true }.Start();
            }

            public void StopNow()
            {
                // Set first, so the accept, receive and Housekeeping loops end on their next
                // check.
                ShutdownEvent.Set();
                // Memory is saved before the connections are closed.
                if (Config.MemoryManagement == GateMemoryManagement.Persistent)
                    saveMemory();
                List<GateConnection> all;
                lock (ActionLock)
                {
                    // The list is copied and cleared under the lock and the disconnects run
                    // outside it; receive threads end once their connection is no longer listed.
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
                // Once the listener is stopped, the next call on it in accept throws, which ends
                // that thread.
                listener.Stop();
            }

            /// <summary>
            /// Marks the bundle local for con, as seen by con; the caller holds KnownBundles.
            /// </summary>
            public static void uSetBundleIsLocal(GateBundle gb, GateConnection con)
            {
                // The result is true only when con is local and the owner, if there is one, is
                // local too. A remote con always gives false, and a local con with no owner keeps
                // the current flag.
                gb.isLocal = !con.isRemote && (gb.ActionOwner == null ? gb.isLocal : !gb.ActionOwner.isRemote);
            }

            static bool isListed(GateConnection con)
            {
                lock (ActionLock)
                {
                    return GateConnections.Contains(con);
                }
            }

            /// <summary>
            /// The receivers run on a thread of their own each, so that the thread pool that
            /// starts them stays free.
            /// </summary>
            static void AcceptLoop(GateConnection entry)
            {
                new Thread(accept) { IsBackground = true }.Start(listener);
            }

            static void ReceiveLoop(GateConnection con)
            {
                new Thread(receive) { IsBackground = true }.Start(con);
            }

            static void accept(object state)
            {
                TcpListener l = (TcpListener)state;
                // accept polls Pending every 10 ms rather than blocking in AcceptTcpClient, so it
                // sees the shutdown event.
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
                        // A stopped listener throws, and the thread ends.
                        return;
                    }
                    // Config.LocalSecurity is read for each client, so a SET_CONFIG change applies
                    // to the next accepted connection.
                    GateConnection con = new GateConnection((IPEndPoint)tcp.Client.RemoteEndPoint, ReceiveLoop, false, Config.LocalSecurity);
                    con.Client = tcp;
                    // Encryption is turned on only when a local secret is set; an empty string
                    // counts as none.
                    if (!string.IsNullOrEmpty(Config.LocalSecurity))
                        con.enableEncryption();
                    lock (ActionLock)
                    {
                        // Listing the connection releases its receive thread, which waits in
                        // receive until then.
                        GateConnections.Add(con);
                    }
                }
            }

            static void receive(object state)
            {
                GateConnection con = (GateConnection)state;
                // The connection is listed once it is connected and set up.
                for (int i = 0; !isListed(con); i++)
                {
                    // Gives up after about 3000 waits of 10 ms, some 30 seconds, or at shutdown.
                    if (i > 3000 || ShutdownEvent.WaitOne(10))
                        return;
                }
                // The loop ends when the connection is dropped, by DISCONNECT or from another
                // thread.
                while (!ShutdownEvent.WaitOne(0) && isListed(con))
                {
                    string data = "";
                    try
                    {
                        // A read that returns 0 is skipped and the read repeated.
                        if (con.Read(ref data) == 0)
                            continue;
                    }
                    catch (Exception)
                    {
                        // Lost, or a datagram that does not decrypt.
                        dropConnection(con);
                        return;
                    }
                    // Packets are separated by a double NUL and their items by a single NUL. Item
                    // 0 is the command line and the rest are its arguments, e.g.
                    // "PUT\0a\0b\0\0GET\0c" gives PUT with a and b, then GET with c.
                    foreach (string packet in data.Split(new string[] { "\0\0" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] items = packet.Split('\0');
                        try
                        {
                            // An error in one packet is logged only in debug mode, and the next
                            // packet goes on.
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
                // The line is split into at most four words, so the fourth keeps any spaces;
                // ACTION uses it as the action's text.
                string[] words = line.Split(new char[] { ' ' }, 4);
                // rest is everything after the first space, e.g. "AUTH My Product" gives "My
                // Product"; a line without a space gives an empty string.
                string rest = words.Length > 1 ? line.Substring(words[0].Length + 1) : "";
                // GET, HEAD, DEL and ACTION carry the sender's clock after the count.
                long ticks;
                // The delta is the gate's UTC ticks minus the sender's, e.g. a sender 1000 ticks
                // behind gives +1000. bundles adds it to each time stamp. PUT carries no clock, so
                // it uses the delta from the last command that did.
                if (Array.IndexOf(new string[] { "GET", "HEAD", "DEL", "DEL_ECHOLESS", "ACTION" }, words[0]) >= 0 && words.Length > 2 && long.TryParse(words[2], out ticks))
                    con.RemoteTimeDelta = DateTime.UtcNow.Ticks - ticks;
                if (Program.DebugMode)
                    Console.WriteLine("[{0}] {1}", con.ID, line);
                switch (words[0])
                {
                    // Marks the connection as an action handler, which is what lets claim give it
                    // ownership of bundles.
                    case "AUTHFORACTIONS":
                        con.isActionHandler = true;
                        con.Product = rest;
                        break;
                    case "AUTH":
                    case "RENAMEPRODUCT":
                        con.Product = rest;
                        break;
                    case "HS":
                        con.HighSecurity = true;
                        break;
                    // The list replaces the previous one. For each namespace already in the store,
                    // the connection gets its current packages and deletions.
                    case "SETNS":
                        con.NamespaceList = items;
                        foreach (string name in items)
                        {
                            BundleDictionary dict = null;
                            // The lock is held only for the lookup; sending happens outside it.
                            lock (KnownBundles)
                            {
                                if (KnownBundles.ContainsKey(con.Product) && KnownBundles[con.Product].ContainsKey(name))
                                    dict = KnownBundles[con.Product][name];
                            }
                            if (dict != null)
                            {
                                send(con, dict.ToPackageList(con), false);
                                send(con, dict.ToDeletionsList(con), true);
                            }
                        }
                        break;
                    case "DELNS":
                        // Drops each namespace named in items; names not subscribed are ignored.
                        con.NamespaceList.RemoveAll(items.Contains);
                        break;
                    case "PUT":
                    case "PUT_ECHOLESS":
                        // PUT echoes the change to the sender and PUT_ECHOLESS does not; DEL and
                        // DEL_ECHOLESS below differ the same way.
                        put(con, items, words[0] == "PUT");
                        break;
                    case "GET":
                        get(con, items);
                        break;
                    case "HEAD":
                        head(con, items);
                        break;
                    case "DEL":
                    case "DEL_ECHOLESS":
                        del(con, items, words[0] == "DEL");
                        break;
                    case "ACTION":
                        foreach (string item in items)
                        {
                            // Each item names a stored bundle; unknown and deleted ones are
                            // skipped.
                            GateBundle stored = find(con, item);
                            // An action over a link is not queued for that same link: it would only go back.
                            if (stored != null && !stored.deleted && !(con.isRemote && stored.ActionOwner == con))
                                stored.ScheduleAction(words.Length > 3 ? words[3] : "");
                        }
                        // Sends the actions just queued, as far as their owners are connected.
                        dispatch();
                        break;
                    case "SET_CONFIG":
                        // Only local clients may change the config.
                        if (!con.isRemote)
                            setConfig(items);
                        break;
                    case "INIT_REMOTE":
                        // If incoming links are accepted, the connection is marked remote, the
                        // product's local clients are told, and the link is offered every bundle
                        // of the product; otherwise it is closed and dropped.
                        if (Config.acceptRemoteIncoming)
                        {
                            con.isRemote = true;
                            remoteStatus(con.Product, BelreVelConnectionState.RemoteEstablished);
                            syncRemote(con);
                        }
                        else
                        {
                            con.disconnect();
                            dropConnection(con);
                        }
                        break;
                    case "DISCONNECT":
                    case "RECONNECT":
                        dropConnection(con);
                        break;
                    case "TERMINATE":
                        // In console mode StopNow runs directly; as a service, Stop goes through
                        // the service controller, which calls OnStop.
                        if (Program.ConsoleMode)
                            gate.StopNow();
                        else
                            gate.Stop();
                        break;
                }
            }

            /// <summary>
            /// The packages that con sent, on the gate's clock; items that don't parse are skipped.
            /// </summary>
            static List<GateBundle> bundles(GateConnection con, List<string> items)
            {
                List<GateBundle> result = new List<GateBundle>();
                foreach (string item in items)
                {
                    GatePackage package = GatePackage.deserialize(item);
                    if (package == null)
                        continue;
                    package.TimeStamp += con.RemoteTimeDelta;
                    // The product comes from the connection, not from the package.
                    result.Add(new GateBundle(package, con.Product));
                }
                return result;
            }

            /// <summary>
            /// The parsed package serves only as a key into con's product; the result is null when
            /// the item does not parse or nothing is stored for it.
            /// </summary>
            static GateBundle find(GateConnection con, string item)
            {
                GatePackage package = GatePackage.deserialize(item);
                return package == null ? null : KnownBundles.findGateBundle(package, con.Product);
            }

            /// <summary>
            /// Stores each received bundle that is newer than the stored one and answers one that
            /// is too old with the stored version, then publishes what changed.
            /// </summary>
            static void put(GateConnection con, List<string> items, bool echo)
            {
                List<GateBundle> changed = new List<GateBundle>();
                List<GateBundle> received = bundles(con, items);
                Interlocked.Add(ref IncomingPackagesPerSecondCounter, received.Count);
                foreach (GateBundle gb in received)
                {
                    GateBundle stored;
                    lock (KnownBundles)
                    {
                        stored = KnownBundles.findGateBundle(gb);
                        // A sender behind the store gets the stored package back; the continue
                        // still releases the lock.
                        if (KnownBundles.isTooOldVersion(gb))
                        {
                            send(con, new List<GatePackage> { stored.ToGatePackage(con) }, false);
                            continue;
                        }
                        if (KnownBundles.isNewerVersion(gb))
                        {
                            // A newer bundle replaces the stored one. An equal version is neither
                            // stored nor answered, but it is still claimed.
                            KnownBundles.addGateBundle(gb);
                            changed.Add(gb);
                            stored = gb;
                        }
                    }
                    // claim runs outside the store lock.
                    claim(stored, con);
                }
                publish(changed, con, echo, false);
            }

            static void get(GateConnection con, List<string> items)
            {
                List<GatePackage> puts = new List<GatePackage>();
                List<GatePackage> dels = new List<GatePackage>();
                foreach (string item in items)
                {
                    GateBundle stored = find(con, item);
                    if (stored != null)
                        (stored.deleted ? dels : puts).Add(stored.ToGatePackage(con));
                }
                send(con, puts, false);
                send(con, dels, true);
            }

            /// <summary>
            /// Compares versions without the data. An unknown or newer bundle is queried from the
            /// sender, a deleted one is answered with a deletion, an older one with the stored
            /// package, and an equal one is only claimed.
            /// </summary>
            static void head(GateConnection con, List<string> items)
            {
                List<GatePackage> query = new List<GatePackage>();
                List<GatePackage> puts = new List<GatePackage>();
                List<GatePackage> dels = new List<GatePackage>();
                List<GateBundle> received = bundles(con, items);
                Interlocked.Add(ref IncomingHeadsPerSecondCounter, received.Count);
                foreach (GateBundle gb in received)
                {
                    GateBundle stored = KnownBundles.findGateBundle(gb);
                    if (stored == null || KnownBundles.isNewerVersion(gb))
                        query.Add(gb);
                    else if (stored.deleted)
                        dels.Add(stored.ToGatePackage(con));
                    else if (KnownBundles.isTooOldVersion(gb))
                        puts.Add(stored.ToGatePackage(con));
                    else
                        claim(stored, con);
                }
                con.queryPackages(query, null);
                send(con, puts, false);
                send(con, dels, true);
            }

            static void del(GateConnection con, List<string> items, bool echo)
            {
                List<GateBundle> deleted = new List<GateBundle>();
                foreach (GateBundle gb in bundles(con, items))
                {
                    lock (KnownBundles)
                    {
                        GateBundle stored = KnownBundles.findGateBundle(gb);
                        // Unknown, already deleted and too old deletions are ignored, so a
                        // repeated DEL changes nothing.
                        if (stored == null || stored.deleted || KnownBundles.isTooOldVersion(gb))
                            continue;
                        KnownBundles.delGateBundle(stored);
                        // The stored bundle, now marked deleted, is what gets published.
                        deleted.Add(stored);
                    }
                }
                publish(deleted, con, echo, true);
            }

            /// <summary>
            /// Sends packages to c, as PUT or as DEL, and counts them.
            /// </summary>
            static void send(GateConnection c, List<GatePackage> packages, bool deletions)
            {
                // The packages are counted before sending, even if the send then fails.
                Interlocked.Add(ref OutgoingPackagesPerSecondCounter, packages.Count);
                if (deletions)
                    c.delPackages(packages, null);
                else
                    c.putPackages(packages, null);
            }

            /// <summary>
            /// Sends bundles to the subscribers of their product and namespace: every connected
            /// connection of the product that is remote or lists the namespace, other than the
            /// sender; with echo, a sender that is not remote too.
            /// </summary>
            static void publish(List<GateBundle> changed, GateConnection sender, bool echo, bool deletions)
            {
                // With nothing to send, the lock is not taken.
                if (changed.Count == 0)
                    return;
                List<GateConnection> all;
                lock (ActionLock)
                {
                    // A snapshot is taken, so the sends run without holding ActionLock.
                    all = new List<GateConnection>(GateConnections);
                }
                foreach (GateConnection c in all)
                {
                    // The sender is skipped without echo, and a remote sender always, so a change
                    // never goes back over the link it came in on.
                    if (!c.isConnected || (c == sender && (!echo || c.isRemote)))
                        continue;
                    List<GatePackage> packages = new List<GatePackage>();
                    foreach (GateBundle gb in changed)
                    {
                        // Remote links take every namespace of their product.
                        if (c.Product == gb.Product && (c.isRemote || c.NamespaceList.Contains(gb.Namespace)))
                            packages.Add(gb.ToGatePackage(c));
                    }
                    try
                    {
                        send(c, packages, deletions);
                    }
                    catch (DalsanoException)
                    {
                        // c was closed meanwhile.
                    }
                }
            }

            /// <summary>
            /// An action handler that has a bundle becomes its ActionOwner when it has no connected
            /// one; else it is recorded as knowing the bundle, to take it over later.
            /// </summary>
            static void claim(GateBundle gb, GateConnection con)
            {
                // Only action handlers claim; a null bundle, as from a failed lookup, is ignored.
                if (gb == null || !con.isActionHandler)
                    return;
                lock (ActionLock)
                {
                    if (gb.ActionOwner == null || !gb.ActionOwner.isConnected)
                    {
                        // Ownership moves to con when there is no owner or the owner is no longer
                        // connected.
                        gb.ActionOwner = con;
                    }
                    else if (!con.knowsPackage(gb.Namespace, gb.Name))
                    {
                        // KnownPackages maps namespace to name to bundle, and dropConnection reads
                        // it back.
                        if (!con.KnownPackages.ContainsKey(gb.Namespace))
                            con.KnownPackages.Add(gb.Namespace, new Dictionary<string, GatePackage>());
                        con.KnownPackages[gb.Namespace].Add(gb.Name, gb);
                    }
                }
                // Runs after the lock is released, so that actions queued before the claim go out
                // to a new owner.
                dispatch();
            }

            /// <summary>
            /// Sends the pending actions of every bundle whose ActionOwner is connected.
            /// </summary>
            static void dispatch()
            {
                lock (ActionLock)
                {
                    // The loops iterate over copies, so bundles can be removed inside them.
                    foreach (GateBundle gb in ActionBundles.ToArray())
                    {
                        if (gb.ActionLog != null && gb.ActionOwner != null && gb.ActionOwner.isConnected)
                        {
                            foreach (GateAction action in gb.ActionLog.ToArray())
                            {
                                try
                                {
                                    // A failed send stops this bundle's actions; the rest stay
                                    // queued for a later pass.
                                    gb.sendAction(action);
                                }
                                catch (DalsanoException)
                                {
                                    break;
                                }
                                // An action is counted off only after it has been sent.
                                NewActionCount--;
                            }
                        }
                        // A bundle leaves the list once nothing is pending, whether or not it has
                        // an owner.
                        if (gb.ActionLog == null || gb.ActionLog.Count == 0)
                            ActionBundles.Remove(gb);
                    }
                }
            }

            /// <summary>
            /// Sets the config fields named by Key=Value items and saves the config.
            /// </summary>
            static void setConfig(List<string> items)
            {
                foreach (string item in items)
                {
                    int eq = item.IndexOf('=');
                    // The key must be the exact name of a public field of BelreVelConfig; unknown
                    // keys and items without '=' are skipped. For example, "LocalPort=26000" sets
                    // LocalPort to "26000".
                    System.Reflection.FieldInfo field = eq < 0 ? null : typeof(BelreVelConfig).GetField(item.Substring(0, eq));
                    if (field == null)
                        continue;
                    string value = item.Substring(eq + 1);
                    // An empty string value stores null. A bad bool or int throws, which leaves
                    // the earlier items set but unsaved, and receive logs the packet.
                    if (field.FieldType == typeof(string))
                        field.SetValue(Config, value.Length == 0 ? null : value);
                    else if (field.FieldType == typeof(bool))
                        field.SetValue(Config, bool.Parse(value));
                    else if (field.FieldType == typeof(int))
                        field.SetValue(Config, int.Parse(value));
                    else if (field.FieldType == typeof(GateMemoryManagement))
                        field.SetValue(Config, (GateMemoryManagement)int.Parse(value));
                }
                // Config has write access, so the file is rewritten at once; LocalPort is read
                // only in Main, so a new port takes effect at the next start.
                Config.save();
            }

            /// <summary>
            /// Closes the connection and takes it out of GateConnections. The bundles it owned go
            /// to another action handler that knows them or turn offline, and their new state goes
            /// to their subscribers.
            /// </summary>
            static void dropConnection(GateConnection con)
            {
                List<GateBundle> owned = new List<GateBundle>();
                lock (ActionLock)
                {
                    // Only the first caller for a connection gets past this check, so a drop from
                    // receive and one from DISCONNECT do not repeat the work.
                    if (!GateConnections.Remove(con))
                        return;
                    foreach (Dictionary<string, GatePackage> names in con.KnownPackages.Values)
                    {
                        foreach (GatePackage package in names.Values)
                        {
                            GateBundle gb = package as GateBundle;
                            if (gb != null && gb.ActionOwner == con)
                                owned.Add(gb);
                        }
                    }
                    foreach (GateBundle gb in owned)
                        gb.dropActionOwner();
                }
                try
                {
                    // Any error here is ignored, so the rest of the drop still runs.
                    con.Client = null;
                }
                catch (Exception)
                {
                }
                // The dropped connection itself is excluded, with no echo.
                publish(owned, con, false, false);
                dispatch();
                // Local clients of the product hear that their link is gone.
                if (con.isRemote)
                    remoteStatus(con.Product, BelreVelConnectionState.RemoteClosed);
            }

            /// <summary>
            /// Tells the product's local connections about its remote link.
            /// </summary>
            static void remoteStatus(string product, BelreVelConnectionState status)
            {
                List<GateConnection> all;
                lock (ActionLock)
                {
                    // Clients are chosen under the lock and told outside it; one closed in the
                    // meantime is passed over by the catch.
                    all = GateConnections.FindAll(c => c.isConnected && !c.isRemote && c.Product == product);
                }
                foreach (GateConnection c in all)
                {
                    try
                    {
                        c.putRemoteStatus(status, null);
                    }
                    catch (DalsanoException)
                    {
                    }
                }
            }

            /// <summary>
            /// Offers a remote link every bundle of its product.
            /// </summary>
            static void syncRemote(GateConnection link)
            {
                List<GatePackage> heads = new List<GatePackage>();
                List<GatePackage> dels = new List<GatePackage>();
                lock (KnownBundles)
                {
                    if (KnownBundles.ContainsKey(link.Product))
                    {
                        foreach (BundleDictionary dict in KnownBundles[link.Product].Values)
                        {
                            // Live bundles go as heads, which head on the receiving end answers
                            // bundle by bundle; deletions go in full.
                            heads.AddRange(dict.ToPackageList(link));
                            dels.AddRange(dict.ToDeletionsList(link));
                        }
                    }
                }
                link.headPackages(heads, null);
                send(link, dels, true);
            }

            /// <summary>
            /// Opens a link to RemoteHost for each product that has a local connection and no
            /// established link; a failed one is tried again on the next pass.
            /// </summary>
            static void openRemoteLinks()
            {
                // Without a RemoteHost, no links are opened.
                if (string.IsNullOrEmpty(Config.RemoteHost))
                    return;
                List<string> products = new List<string>();
                lock (ActionLock)
                {
                    foreach (GateConnection c in GateConnections)
                    {
                        GateConnection link;
                        // A product is listed once, when its link is missing, disconnected or no
                        // longer listed; connections with an empty product and remote connections
                        // are passed over.
                        if (c.isConnected && !c.isRemote && c.Product != "" && !products.Contains(c.Product)
                            && !(RemoteLinks.TryGetValue(c.Product, out link) && link.isConnected && GateConnections.Contains(link)))
                            products.Add(c.Product);
                    }
                }
                foreach (string product in products)
                {
                    GateConnection link;
                    try
                    {
                        // Takes the first IPv4 address. With none, address is null and the
                        // IPEndPoint constructor throws, so the product is tried again on the next
                        // pass.
                        IPAddress address = Array.Find(Dns.GetHostAddresses(Config.RemoteHost), a => a.AddressFamily == AddressFamily.InterNetwork);
                        link = new GateConnection(new IPEndPoint(address, int.Parse(Config.RemotePort)), ReceiveLoop, product, true, Config.RemoteSecurity);
                        link.Product = product;
                        link.isRemote = true;
                        link.initRemote();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    lock (ActionLock)
                    {
                        // The link is listed only after it is set up, which releases its receive
                        // thread.
                        GateConnections.Add(link);
                        // Replaces any earlier link for the product.
                        RemoteLinks[product] = link;
                    }
                    remoteStatus(product, BelreVelConnectionState.RemoteEstablished);
                    syncRemote(link);
                }
            }

            static void Housekeeping()
            {
                int seconds = 0;
                // Runs about once a second until shutdown. seconds counts passes, so a
                // MemoryFlushInterval of 60 saves memory about once a minute.
                while (!ShutdownEvent.WaitOne(1000))
                {
                    try
                    {
                        dispatch();
                        openRemoteLinks();
                        // summarize runs on every pass, even outside debug mode, so the per-second
                        // counters are zeroed each second.
                        Statistics.Summary summary = summarize();
                        if (Program.DebugMode)
                            Console.WriteLine(string.Join(" ", Array.ConvertAll(typeof(Statistics.Summary).GetFields(), f => f.Name + "=" + f.GetValue(summary))));
                        // Passes are counted only while memory is persistent.
                        if (Config.MemoryManagement == GateMemoryManagement.Persistent && ++seconds >= Config.MemoryFlushInterval)
                        {
                            seconds = 0;
                            saveMemory();
                        }
                    }
                    catch (Exception e)
                    {
                        // A connection closed during the pass; the next pass goes on.
                        if (Program.DebugMode)
                            Console.WriteLine("Housekeeping: " + e.Message);
                    }
                }
            }

            /// <summary>
            /// This second's figures; the per-second counters start again at 0.
            /// </summary>
            static Statistics.Summary summarize()
            {
                Statistics.Summary summary = new Statistics.Summary();
                lock (ActionLock)
                {
                    foreach (GateConnection c in GateConnections)
                    {
                        if (!c.isConnected)
                            continue;
                        // Connections held as values in RemoteLinks count as outgoing; all others,
                        // incoming remote links included, count as incoming.
                        if (RemoteLinks.ContainsValue(c))
                            summary.ConnectionsOut++;
                        else
                            summary.ConnectionsIn++;
                    }
                }
                lock (KnownBundles)
                {
                    summary.Products = (short)KnownBundles.Count;
                    foreach (NamespaceDictionary namespaces in KnownBundles.Values)
                    {
                        summary.Namespaces += namespaces.Count;
                        foreach (BundleDictionary names in namespaces.Values)
                            summary.Packages += names.Count;
                    }
                }
                summary.TotalMemory = GC.GetTotalMemory(false);
                // Exchange reads and zeroes in one step, so nothing added between the read and the
                // reset is lost.
                summary.IncomingPackagesPerSecond = Interlocked.Exchange(ref IncomingPackagesPerSecondCounter, 0);
                summary.OutgoingPackagesPerSecond = Interlocked.Exchange(ref OutgoingPackagesPerSecondCounter, 0);
                summary.ActionsPerSecond = Interlocked.Exchange(ref ActionsPerSecondCounter, 0);
                summary.IncomingHeadsPerSecond = Interlocked.Exchange(ref IncomingHeadsPerSecondCounter, 0);
                summary.ConsoleMode = Program.ConsoleMode;
                return summary;
            }

            /// <summary>
            /// proxy_memory.bin, beside proxy_config.bin.
            /// </summary>
            static string MemoryPath
            {
                get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HdgProxy\\proxy_memory.bin"; }
            }

            /// <summary>
            /// Writes the store, gzipped: the count, then per bundle its Product, whether it is
            /// deleted, and the package serialized with its data.
            /// </summary>
            static void saveMemory()
            {
                // The store lock is held for the whole write, so the file is one snapshot while
                // PUT and DEL wait.
                lock (KnownBundles)
                {
                    List<GateBundle> all = new List<GateBundle>();
                    foreach (NamespaceDictionary namespaces in KnownBundles.Values)
                        foreach (BundleDictionary names in namespaces.Values)
                            all.AddRange(names.Values);
                    // FileMode.Create replaces the old file, and disposing the writer closes the
                    // gzip and file streams.
                    using (BinaryWriter writer = new BinaryWriter(new GZipStream(new FileStream(MemoryPath, FileMode.Create, FileAccess.Write), CompressionMode.Compress)))
                    {
                        writer.Write(all.Count);
                        foreach (GateBundle gb in all)
                        {
                            writer.Write(gb.Product);
                            writer.Write(gb.deleted);
                            writer.Write(gb.serialize());
                            gb.clearSerialCache();
                        }
                    }
                }
            }

            /// <summary>
            /// Reads back the format saveMemory writes, in the same order; an entry whose package
            /// does not parse is skipped once its three values are read.
            /// </summary>
            static void loadMemory()
            {
                if (!File.Exists(MemoryPath))
                    return;
                // Called from Main before the listener or any other thread starts, so no lock is
                // taken.
                using (BinaryReader reader = new BinaryReader(new GZipStream(new FileStream(MemoryPath, FileMode.Open, FileAccess.Read), CompressionMode.Decompress)))
                {
                    for (int n = reader.ReadInt32(); n > 0; n--)
                    {
                        string product = reader.ReadString();
                        bool deleted = reader.ReadBoolean();
                        GatePackage package = GatePackage.deserialize(reader.ReadString());
                        if (package == null)
                            continue;
                        GateBundle gb = new GateBundle(package, product);
                        gb.deleted = deleted;
                        // Deleted bundles are stored too, so deletions survive a restart.
                        KnownBundles.addGateBundle(gb);
                    }
                }
            }

            public static bool GateService_install(string dir)
            {
                // sc needs a space after "binPath=" and "start=". The quoted path runs the program
                // with /service, e.g. dir C:\Gate\ and Gate.exe give binPath= "C:\Gate\Gate.exe
                // /service".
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
                    // sc runs without the shell; WaitForExit blocks until it ends, and a failure
                    // to start it gives false.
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

        /// <summary>
        /// The callback given to GateConnection; here it is either AcceptLoop or ReceiveLoop.
        /// </summary>
        public delegate void GateConnectionReceiver(GateConnection Connection);

        /// <summary>
        /// With Persistent, Main loads proxy_memory.bin, and Housekeeping and StopNow save it;
        /// SET_CONFIG sets this value by number.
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
            Bundle = 3,
        }

        /// <summary>
        /// remoteStatus sends RemoteEstablished and RemoteClosed to local clients.
        /// </summary>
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

internal class LookupTables
{
    static internal Dictionary<string, int> ProductIds;
    static internal Dictionary<string, int> NamespaceIds;
}
