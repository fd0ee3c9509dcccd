/*
 * Links two gates: FarGate starts the built program in console mode on a config written first and
 * waits until it answers; the near gate in this process then gets a config whose RemoteHost,
 * RemotePort and RemoteSecurity point at it. Both configs use the same file, so the far gate must
 * have read its config before Configure writes the near one. The tests check packages and actions
 * crossing the link, the status packets a handler gets about the link, a far gate that refuses
 * links, and that an action arriving over a link is not sent back over it.
 */
using System;
using System.Diagnostics;
using System.Text;
using Xunit;

namespace BelreVel.Tests
{
    /// <summary>
    /// The far gate runs as a process of the built program, the near gate in this process with
    /// RemoteHost 127.0.0.1.
    /// </summary>
    public class RemoteLinkTests
    {
        /// <summary>
        /// The far gate as a process; shut down at the end unless a test did.
        /// </summary>
        class FarGate : IDisposable
        {
            /// <summary>
            /// Exposed so a test that shut the far gate itself can wait for the exit.
            /// </summary>
            public readonly Process Process;
            readonly int port;

            public FarGate(int port)
            {
                // Kept for Dispose, which connects again to shut the gate.
                this.port = port;
                Process = Gate.Program("", new StringBuilder(), xvfb: true);
                // Its config is read once it answers; then the near gate's config can be written.
                using (new Client(port, "P", security: "far-secret", retryMs: 30000))
                {
                }
            }

            public void Dispose()
            {
                // A test that already shut the gate leaves nothing to shut; otherwise a client
                // sends shutGate.
                if (!Process.HasExited)
                    using (var client = new Client(port, "P", security: "far-secret"))
                        client.Con.shutGate();
                // Bounded at 20 seconds, so a far gate that does not exit cannot hang the run.
                Process.WaitForExit(20000);
            }
        }

        /// <summary>
        /// RemoteSecurity must equal the LocalSecurity the far gate was configured with.
        /// </summary>
        static Action<BelreVelConfig> LinkTo(int farPort)
        {
            return c =>
            {
                c.RemoteHost = "127.0.0.1";
                c.RemotePort = farPort.ToString();
                c.RemoteSecurity = "far-secret";
            };
        }

        [Fact]
        public void PackagesAndActionsCrossTheLink()
        {
            int farPort = Gate.Configure(c => c.LocalSecurity = "far-secret");
            using (var far = new FarGate(farPort))
            using (var farClient = new Client(farPort, "P", security: "far-secret"))
            {
                // farClient subscribes to ns, so a package crossing the link reaches it.
                farClient.Con.setNamespaces(new System.Collections.Generic.List<string> { "ns" }, null);
                using (var near = new RunningGate(LinkTo(farPort)))
                using (var handler = new Client(near.Port, "P", actions: true))
                {
                    handler.Con.putPackages(ProtocolTests.L(ProtocolTests.Pkg("x", "crossed")), null);
                    // After the handler's put, the near gate reports the link state to it, and
                    // here it must be RemoteEstablished as a number.
                    Assert.Equal("PUT_REMOTE_STATUS " + (int)BelreVelConnectionState.RemoteEstablished, handler.Expect("PUT_REMOTE_STATUS")[0]);
                    Assert.Equal("crossed", ProtocolTests.DataOf(farClient.Expect("PUT")));

                    // An action sent at the far gate crosses back to the near handler, the owner
                    // of x.
                    farClient.Con.sendAction("go", ProtocolTests.Pkg("x"), null);
                    Assert.EndsWith(" go", handler.Expect("ACTION")[0]);

                    farClient.Con.shutGate();
                    Assert.True(far.Process.WaitForExit(20000));
                    // Once the far gate has exited, the handler is told RemoteClosed.
                    Assert.Equal("PUT_REMOTE_STATUS " + (int)BelreVelConnectionState.RemoteClosed, handler.Expect("PUT_REMOTE_STATUS")[0]);
                }
            }
        }

        [Fact]
        public void AFarGateThatAcceptsNoRemoteRefusesTheLink()
        {
            // acceptRemoteIncoming false makes the far gate refuse the near gate's link.
            int farPort = Gate.Configure(c => { c.LocalSecurity = "far-secret"; c.acceptRemoteIncoming = false; });
            using (var far = new FarGate(farPort))
            using (var farClient = new Client(farPort, "P", security: "far-secret"))
            {
                farClient.Con.setNamespaces(new System.Collections.Generic.List<string> { "ns" }, null);
                using (var near = new RunningGate(LinkTo(farPort)))
                using (var handler = new Client(near.Port, "P", actions: true))
                {
                    handler.Con.putPackages(ProtocolTests.L(ProtocolTests.Pkg("x")), null);
                    // The whole status line is the command here, so Expect matches only
                    // RemoteClosed.
                    Assert.NotNull(handler.Expect("PUT_REMOTE_STATUS " + (int)BelreVelConnectionState.RemoteClosed));
                    // Nothing crosses; 3 seconds is given for a PUT that must not arrive.
                    Assert.Null(farClient.Expect("PUT", 3000));
                }
            }
        }

        [Fact]
        public void AnActionOverALinkIsNotSentBackOverThatLink()
        {
            using (var gate = new RunningGate())
            using (var handler = new Client(gate.Port, "P", actions: true))
            using (var link = new Client(gate.Port, "P", actions: true))
            {
                // initRemote makes the gate treat this client's connection as a link, seen below
                // as isRemote.
                link.Con.initRemote();
                handler.Con.putPackages(ProtocolTests.L(ProtocolTests.Pkg("x")), null);
                GateBundle stored = null;
                Assert.True(Gate.WaitFor(() => (stored = ProtocolTests.Stored("P", "x")) != null && stored.ActionOwner != null));
                GateConnection first = stored.ActionOwner;
                link.Con.headPackages(ProtocolTests.L(ProtocolTests.Pkg("x")), null);
                // Knowing x makes the link connection a candidate for ownership.
                Assert.True(Gate.WaitFor(() => BelreVelService.GateConnections.Exists(c => c.isRemote && c.knowsPackage("ns", "x"))));

                handler.Con.disconnect();
                // With the handler gone, ownership of x goes to the link connection.
                Assert.True(Gate.WaitFor(() => stored.ActionOwner != null && stored.ActionOwner != first && stored.ActionOwner.isRemote));
                link.Con.sendAction("go", ProtocolTests.Pkg("x"), null);
                // The link now owns x, yet the action it sent is not handed back to it.
                Assert.Null(link.Expect("ACTION", 1000));
            }
        }
    }
}
