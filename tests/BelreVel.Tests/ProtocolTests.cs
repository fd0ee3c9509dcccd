/*
 * Drives a gate in this process through Client connections and checks the answer each client
 * command gets: subscribing, putting with and without echo, querying, heading, deleting, actions,
 * renaming the product, setting the config, the encrypted HighSecurity mode, and how Read ends
 * when the peer closes. The static helpers build packages in namespace ns, unpack a received
 * packet and read the gate's store directly; the other test classes use them too. A test waits on
 * the store through Stored before a second client asks, since commands sent on different
 * connections are not ordered against each other.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BelreVel.Tests
{
    /// <summary>
    /// The commands a running gate answers, through client GateConnections.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// One minute in ticks, added to or taken from a package's TimeStamp to make it newer or
        /// older than the stored one.
        /// </summary>
        static readonly long Minute = TimeSpan.TicksPerMinute;

        /// <summary>
        /// Every package is in namespace ns, so one Subscribe covers them all; shift moves the
        /// TimeStamp the new package already carries.
        /// </summary>
        public static GatePackage Pkg(string name, string data = "d", long shift = 0)
        {
            GatePackage p = new GatePackage();
            p.Namespace = "ns";
            p.Name = name;
            p.Data = Encoding.ASCII.GetBytes(data);
            p.TimeStamp += shift;
            return p;
        }

        public static List<GatePackage> L(params GatePackage[] packages)
        {
            return new List<GatePackage>(packages);
        }

        /// <summary>
        /// packet[0] is the command line and packet[1] the serialized package; NotNull turns a
        /// timed-out Expect into a plain failure rather than a null reference error.
        /// </summary>
        public static GatePackage Item(string[] packet)
        {
            Assert.NotNull(packet);
            return GatePackage.deserialize(packet[1]);
        }

        public static string DataOf(string[] packet)
        {
            return Encoding.ASCII.GetString(Item(packet).Data);
        }

        public static GateBundle Stored(string product, string name)
        {
            // The gate's store is static, so the test reads it directly; Pkg(name) supplies
            // namespace ns for the lookup.
            return BelreVelService.KnownBundles.findGateBundle(Pkg(name), product);
        }

        [Fact]
        public void SetnsSendsTheStoredBundlesAndDeletionsOfTheNamespace()
        {
            using (var gate = new RunningGate())
            using (var a = new Client(gate.Port, "P"))
            using (var b = new Client(gate.Port, "P"))
            {
                a.Con.putPackages(L(Pkg("x"), Pkg("y")), null);
                a.Con.delPackages(L(Pkg("y")), null);
                // A deleted package stays in the store with empty Data, and SETNS later sends that
                // entry as a DEL.
                Assert.True(Gate.WaitFor(() => Stored("P", "y") != null && Stored("P", "y").Data.Length == 0));
                // b subscribes only after both commands have taken effect, so what it receives
                // comes from the store and not from forwarding.
                b.Subscribe("ns");
                Assert.Equal("x", Item(b.Expect("PUT")).Name);
                Assert.Equal("y", Item(b.Expect("DEL")).Name);
            }
        }

        [Fact]
        public void PutReachesSubscribersEchoesOnlyWithPutAndAnswersATooOldOne()
        {
            using (var gate = new RunningGate())
            using (var a = new Client(gate.Port, "P"))
            using (var b = new Client(gate.Port, "P"))
            {
                a.Subscribe("ns");
                b.Subscribe("ns");
                a.Con.putPackages(L(Pkg("x", "one")), null);
                Assert.Equal("one", DataOf(b.Expect("PUT")));
                // putPackages echoes the package back to its sender as well.
                Assert.Equal("one", DataOf(a.Expect("PUT")));

                a.Con.putPackagesEcholess(L(Pkg("z")), null);
                Assert.Equal("z", Item(b.Expect("PUT")).Name);
                // putPackagesEcholess still reaches b; a gets 1 second to show that no echo comes.
                Assert.Null(a.Expect("PUT", 1000));

                // A package a minute older than the stored one is refused: the sender gets the
                // stored version back and b gets nothing.
                a.Con.putPackages(L(Pkg("x", "old", -Minute)), null);
                Assert.Equal("one", DataOf(a.Expect("PUT")));
                Assert.Null(b.Expect("PUT", 1000));
            }
        }

        [Fact]
        public void GetReturnsTheStoredPackageWithItsData()
        {
            using (var gate = new RunningGate())
            using (var a = new Client(gate.Port, "P"))
            using (var b = new Client(gate.Port, "P"))
            {
                a.Con.putPackages(L(Pkg("x", "hello")), null);
                Assert.True(Gate.WaitFor(() => Stored("P", "x") != null));
                // The query carries empty data; the answer is a PUT with the stored "hello".
                b.Con.queryPackages(L(Pkg("x", "")), null);
                Assert.Equal("hello", DataOf(b.Expect("PUT")));
            }
        }

        [Fact]
        public void HeadAsksForANewerPackageAndAnswersAnOlderOne()
        {
            using (var gate = new RunningGate())
            using (var a = new Client(gate.Port, "P"))
            {
                a.Con.putPackages(L(Pkg("x", "stored"), Pkg("y", "stored")), null);
                Assert.True(Gate.WaitFor(() => Stored("P", "y") != null));
                // x claims to be a minute newer, so the gate asks for it with GET; y is a minute
                // older, so the gate answers with its stored copy as a PUT.
                a.Con.headPackages(L(Pkg("x", "", Minute), Pkg("y", "", -Minute)), null);
                Assert.Equal("x", Item(a.Expect("GET")).Name);
                Assert.Equal("stored", DataOf(a.Expect("PUT")));
            }
        }

        [Fact]
        public void DelReachesSubscribersAndGetThenAnswersWithDel()
        {
            using (var gate = new RunningGate())
            using (var a = new Client(gate.Port, "P"))
            using (var b = new Client(gate.Port, "P"))
            {
                b.Subscribe("ns");
                a.Con.putPackages(L(Pkg("x")), null);
                // Waiting for the PUT keeps the DEL from overtaking it.
                Assert.NotNull(b.Expect("PUT"));
                a.Con.delPackages(L(Pkg("x")), null);
                Assert.Equal("x", Item(b.Expect("DEL")).Name);
                // Querying a deleted package is answered with DEL, not with a PUT.
                b.Con.queryPackages(L(Pkg("x")), null);
                Assert.Equal("x", Item(b.Expect("DEL")).Name);
            }
        }

        [Fact]
        public void ActionReachesItsOwnerThenAHandlerThatKnowsTheBundleAndNoneWhenNoneIsLeft()
        {
            using (var gate = new RunningGate())
            using (var h1 = new Client(gate.Port, "P", actions: true))
            using (var h2 = new Client(gate.Port, "P", actions: true))
            using (var sender = new Client(gate.Port, "P"))
            {
                GatePackage x = Pkg("x");
                h1.Con.putPackages(L(x), null);
                GateBundle stored = null;
                // h1 put x as an action handler, so the bundle gets an owner; first keeps that
                // connection object for the compares below.
                Assert.True(Gate.WaitFor(() => (stored = Stored("P", "x")) != null && stored.ActionOwner != null));
                GateConnection first = stored.ActionOwner;
                // The HEAD makes h2's connection know x, the condition for taking over ownership.
                h2.Con.headPackages(L(x), null);
                Assert.True(Gate.WaitFor(() => BelreVelService.GateConnections.Exists(c => c != first && c.knowsPackage("ns", "x"))));

                sender.Con.sendAction("go", Pkg("x"), null);
                // The command line of an ACTION ends with the action's name.
                Assert.EndsWith(" go", h1.Expect("ACTION")[0]);

                h1.Con.disconnect();
                // Disconnecting the owner hands ownership to another handler of P that knows x,
                // which here can only be h2.
                Assert.True(Gate.WaitFor(() => stored.ActionOwner != null && stored.ActionOwner != first));
                sender.Con.sendAction("next", Pkg("x"), null);
                Assert.EndsWith(" next", h2.Expect("ACTION")[0]);

                h2.Con.disconnect();
                // With no handler left the bundle has no owner, is offline, and leaves no action
                // waiting in NewActionCount.
                Assert.True(Gate.WaitFor(() => stored.ActionOwner == null));
                Assert.False(stored.isOnline);
                Assert.Equal(0, BelreVelService.NewActionCount);
            }
        }

        [Fact]
        public void RenamedProductTakesTheLaterPuts()
        {
            using (var gate = new RunningGate())
            using (var a = new Client(gate.Port, "P"))
            {
                // After the rename, later puts are stored under Q and none under P.
                a.Con.renameProduct("Q", null);
                a.Con.putPackages(L(Pkg("x")), null);
                Assert.True(Gate.WaitFor(() => Stored("Q", "x") != null));
                Assert.Null(Stored("P", "x"));
            }
        }

        [Fact]
        public void SetConfigIsSavedAndAppliedAtOnce()
        {
            using (var gate = new RunningGate())
            using (var a = new Client(gate.Port, "P"))
            {
                BelreVelConfig wanted = new BelreVelConfig();
                // The same port, so applying the config keeps the gate on the port the clients
                // use.
                wanted.LocalPort = gate.Port.ToString();
                wanted.GateName = "Renamed";
                wanted.MemoryFlushInterval = 7;
                wanted.acceptRemoteIncoming = false;
                wanted.MemoryManagement = GateMemoryManagement.Persistent;
                a.Con.setConfig(wanted, null);
                // Handled in order: once subscribed, the config is saved (a read while it is written
                // would move the file aside).
                a.Subscribe("ns");
                // Read with false straight from the file; RemoteHost null shows that fields wanted
                // leaves unset are saved at their defaults.
                BelreVelConfig saved = new BelreVelConfig(false);
                Assert.Equal("Renamed", saved.GateName);
                Assert.Equal(7, saved.MemoryFlushInterval);
                Assert.False(saved.acceptRemoteIncoming);
                Assert.Equal(GateMemoryManagement.Persistent, saved.MemoryManagement);
                Assert.Null(saved.RemoteHost);
                // The running config already holds the new interval, without a restart.
                Assert.Equal(7, BelreVelService.Config.MemoryFlushInterval);
            }
        }

        [Fact]
        public void EncryptedHighSecurityConnectionKeepsItsDatagramsReadable()
        {
            using (var gate = new RunningGate(c => c.LocalSecurity = "gate-secret"))
            using (var a = new Client(gate.Port, "P", security: "gate-secret"))
            {
                // HighSecurity is switched on after connecting; three puts in a row check that
                // each later datagram still decodes.
                a.Con.HighSecurity = true;
                a.Subscribe("ns");
                for (int i = 0; i < 3; i++)
                {
                    a.Con.putPackages(L(Pkg("x" + i, "data" + i)), null);
                    Assert.Equal("data" + i, DataOf(a.Expect("PUT")));
                }

                // A datagram read onto text the caller holds extends it.
                GateConnection b = new GateConnection(new IPEndPoint(IPAddress.Loopback, gate.Port), con => { }, "P", false, "gate-secret");
                // b's receiver does nothing, so the test polls it with Read by hand.
                b.setNamespaces(new List<string> { "ns" }, null);
                // data starts as 1000 dashes, and Read must append the datagram after them rather
                // than replace them.
                string prefix = new string('-', 1000), data = prefix;
                Assert.True(Gate.WaitFor(() => b.Read(ref data) > 0));
                Assert.StartsWith(prefix + "PUT ", data);
                b.disconnect();
            }
        }

        [Fact]
        public void ReadEndsWhenThePeerClosesAndASecondDisconnectDoesNothing()
        {
            // Closed before a datagram, in its size header, in its body and before its end bytes.
            foreach (string sent in new[] { "", "12", "12\0abc", "3\0abc" })
            {
                // Port 0 lets the system pick a free port; the peer writes the bytes and closes at
                // once.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                GateConnection con = new GateConnection((IPEndPoint)listener.LocalEndpoint, c => { }, true);
                using (TcpClient peer = listener.AcceptTcpClient())
                    peer.GetStream().Write(Encoding.ASCII.GetBytes(sent), 0, sent.Length);
                // With the listener stopped too, only the closed peer is left, so Read must end
                // rather than wait for more.
                listener.Stop();
                Exception error = null;
                Thread read = new Thread(() =>
                {
                    string data = "";
                    try
                    {
                        // Read returns 0 while nothing complete has arrived, so this loop ends
                        // only through an exception.
                        while (con.Read(ref data) == 0) { }
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                }) { IsBackground = true };
                read.Start();
                // The message names the byte count that hung: 0, 2, 6 or 5.
                Assert.True(read.Join(5000), "hangs after " + sent.Length + " bytes");
                // A closed peer must come out of Read as DalsanoException, whatever point of the
                // datagram it stopped at.
                Assert.IsType<DalsanoException>(error);
                con.disconnect();
                // The second disconnect, on an already closed connection, must not throw.
                con.disconnect();
            }
        }
    }
}
