/*
 * Runs the gate from start to stop: the built program with /? and in console mode, a gate in this
 * process stopped with StopNow, /install and /uninstall with the stubs folder first on PATH, and a
 * config file that is damaged or locked. Each test that needs a gate writes its config through
 * Gate.Configure first, so the program or service reads the port the test then connects to.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BelreVel.Tests
{
    public class LifeCycleTests
    {
        [Fact]
        public void HelpPrintsTheParametersAndExits()
        {
            StringBuilder output = new StringBuilder();
            // /? needs no config; the program runs without xvfb-run and must exit by itself.
            using (var p = Gate.Program("/?", output))
            {
                // The timed wait fails the test on a hang; the untimed wait after it also waits
                // until the redirected output has been read to its end, so the output is complete
                // before the asserts.
                Assert.True(p.WaitForExit(30000));
                p.WaitForExit();
            }
            Assert.Contains("/install", output.ToString());
            Assert.Contains("/uninstall", output.ToString());
            // The help path must end the program without going on into the console mode.
            Assert.DoesNotContain("console mode...", output.ToString());
        }

        [Fact]
        public void ConsoleModeAcceptsAClientAndEndsWhenItShutsTheGate()
        {
            // The config is written before the start, since the process reads it when it starts;
            // the client retries for up to 30 seconds while xvfb-run and mono come up.
            int port = Gate.Configure();
            StringBuilder output = new StringBuilder();
            using (var p = Gate.Program("", output, xvfb: true))
            using (var client = new Client(port, "P", retryMs: 30000))
            {
                // The console mode prints its connection count, so "(1 connected)" means the gate
                // took this client.
                Assert.True(Gate.WaitFor(() => output.ToString().Contains("(1 connected)"), 20000));
                // shutGate from a client ends the whole console process, not only this connection.
                client.Con.shutGate();
                Assert.True(p.WaitForExit(20000));
            }
        }

        [Fact]
        public void StopNowDropsEveryConnectionAndSetsShutdownEvent()
        {
            using (var gate = new RunningGate())
            using (var client = new Client(gate.Port, "P"))
            {
                // AUTH read: a socket closed with unread data would lose the DISCONNECT.
                Assert.True(Gate.WaitFor(() => BelreVelService.GateConnections.Count == 2 && BelreVelService.GateConnections[1].Product == "P"));
                // ShutdownEvent is still unset while the gate runs; after StopNow the list is
                // empty and the event set at once, so neither is waited for.
                Assert.False(BelreVelService.ShutdownEvent.WaitOne(0));
                gate.Service.StopNow();
                Assert.Empty(BelreVelService.GateConnections);
                Assert.True(BelreVelService.ShutdownEvent.WaitOne(0));
                // The DISCONNECT comes through the client's reader thread after StopNow has
                // returned.
                Assert.NotNull(client.Expect("DISCONNECT"));
            }
        }

        [Fact]
        public void InstallRunsTheServiceAndUninstallRemovesIt()
        {
            int port = Gate.Configure();
            string stubs = Path.Combine(Gate.RepoRoot, "stubs");
            string services = Path.Combine(Path.GetTempPath(), "sc-test-" + port);
            // The variable is set in this process, so the programs it starts inherit it; the port
            // in the folder name keeps the folder apart from other runs.
            Environment.SetEnvironmentVariable("SC_DIR", services);
            StringBuilder output = new StringBuilder();
            // The stubs folder goes first on PATH, so the commands the program runs are looked up
            // there.
            using (var p = Gate.Program("/install", output, path: stubs))
                p.WaitForExit();
            // Splitting on "done." gives n+1 pieces for n matches, so the 2 means exactly two
            // steps reported done.
            Assert.Equal(2, output.ToString().Split(new string[] { "done." }, StringSplitOptions.None).Length - 1);
            // The installed gate must answer on the configured port; the client retries for up to
            // 30 seconds while it starts.
            using (var client = new Client(port, "P", retryMs: 30000))
                Assert.NotNull(client.Con.Client);

            output.Clear();
            using (var p = Gate.Program("/uninstall", output, path: stubs))
                p.WaitForExit();
            Assert.Equal(2, output.ToString().Split(new string[] { "done." }, StringSplitOptions.None).Length - 1);
            // After /uninstall nothing listens on the port, so a plain connect is refused.
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));
            Assert.False(File.Exists(Path.Combine(services, "BelreVel.binpath")));
            Directory.Delete(services, true);
        }

        [Fact]
        public void DamagedConfigIsMovedAsideAndTheGateStartsOnDefaults()
        {
            string bak = Path.Combine(Gate.ConfigFolder, "proxy_config.bak");
            // The .bak file is deleted after Configure, so the assert below can only read this
            // run's copy.
            Gate.Configure();
            File.Delete(bak);
            // Text that cannot be read as a config replaces the file the gate will load.
            File.WriteAllText(Gate.ConfigPath, "no config");
            var service = new BelreVelService();
            service.Main();
            try
            {
                // The damaged file is moved aside to proxy_config.bak with its content unchanged.
                Assert.Equal("no config", File.ReadAllText(bak));
                // The gate runs on a default BelreVelConfig, and with no client its only entry in
                // GateConnections is its own.
                Assert.Equal(new BelreVelConfig().LocalPort, BelreVelService.Config.LocalPort);
                Assert.Single(BelreVelService.GateConnections);
            }
            finally
            {
                // In finally, so the static gate state and the .bak file are cleared even when an
                // assert fails.
                service.StopNow();
                File.Delete(bak);
            }
        }

        [Fact]
        public void AConfigThatCannotBeOpenedIsNotOverwritten()
        {
            Gate.Configure(c => c.GateName = "Kept");
            // The config Configure saved is finalized here, so its save runs now and not while the
            // file is locked below.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // FileShare.None keeps the config from opening the file, so loading it with true
            // throws DalsanoException.
            using (new FileStream(Gate.ConfigPath, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Throws<DalsanoException>(() => new BelreVelConfig(true));
            // The config that failed to load is finalized here, and it must not write its defaults
            // over the locked file.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Loaded back with false, the file still holds GateName "Kept", so the failed config
            // wrote nothing.
            Assert.Equal("Kept", new BelreVelConfig(false).GateName);
        }
    }
}
