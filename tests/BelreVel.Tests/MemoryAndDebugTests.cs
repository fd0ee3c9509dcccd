/*
 * Checks the package store across gate restarts and the debug output of the service. The store
 * test stores a package in one gate, stops it and starts a second gate on a fresh config and port
 * with the same memory mode, so only the store can carry the package over. The debug test routes
 * Console.Out into a StringWriter and sets the static DebugMode field by reflection, restoring
 * both at the end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using static BelreVel.Tests.ProtocolTests;

namespace BelreVel.Tests
{
    public class MemoryAndDebugTests
    {
        /// <summary>
        /// The file a Persistent store is flushed to, in the same folder as the config.
        /// </summary>
        static readonly string MemoryFile = Path.Combine(Gate.ConfigFolder, "proxy_memory.bin");

        [Theory]
        [InlineData(GateMemoryManagement.Persistent, true)]
        [InlineData(GateMemoryManagement.Volatile, false)]
        public void StoreSurvivesARestartOnlyWhenPersistent(GateMemoryManagement mode, bool kept)
        {
            using (var gate = new RunningGate(c => c.MemoryManagement = mode))
            using (var a = new Client(gate.Port, "P"))
            {
                a.Con.putPackages(L(Pkg("kept", "stored")), null);
                // The wait makes sure the package is stored before the gate is disposed; otherwise
                // the gate could stop before it handled the PUT.
                Assert.True(Gate.WaitFor(() => Stored("P", "kept") != null));
            }
            using (var gate = new RunningGate(c => c.MemoryManagement = mode))
            using (var b = new Client(gate.Port, "P"))
            {
                b.Con.queryPackages(L(Pkg("kept")), null);
                // A Volatile gate must not answer, so the wait for that case is cut to 1.5
                // seconds.
                string[] answer = b.Expect("PUT", kept ? 10000 : 1500);
                Assert.Equal(kept, answer != null);
                if (kept)
                    Assert.Equal("stored", DataOf(answer));
            }
        }

        [Fact]
        public void PersistentStoreIsFlushedWhileTheGateRuns()
        {
            // Deleted first, so a file found below can only come from this gate's flush;
            // MemoryFlushInterval 1 makes the flush due within the 5 second wait.
            File.Delete(MemoryFile);
            using (new RunningGate(c => { c.MemoryManagement = GateMemoryManagement.Persistent; c.MemoryFlushInterval = 1; }))
                Assert.True(Gate.WaitFor(() => File.Exists(MemoryFile), 5000));
        }

        [Fact]
        public void DebugModeShowsEachCommandAndASummaryEachSecond()
        {
            // The flag that typing "debug" in the console mode toggles.
            FieldInfo debug = typeof(BelreVelService).Assembly.GetType("BelreVel.Program").GetField("DebugMode");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Synchronized because the gate's threads write to it while the test reads it.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (var gate = new RunningGate())
                using (var a = new Client(gate.Port, "P"))
                {
                    // DebugMode is static, so the field is set with a null instance.
                    debug.SetValue(null, true);
                    a.Con.putPackages(L(Pkg("x"), Pkg("y")), null);
                    // The debug line for the PUT shows its package count, 2 here.
                    Assert.True(Gate.WaitFor(() => output.ToString().Contains("] PUT 2")));
                    // A summary line must show one incoming connection, two stored packages and
                    // two packages received in the last second; the output goes into the failure
                    // message.
                    Assert.True(Gate.WaitFor(() => Array.Exists(output.ToString().Split('\n'),
                        line => line.Contains("ConnectionsIn=1 ") && line.Contains("Packages=2 ") && line.Contains("IncomingPackagesPerSecond=2 "))), output.ToString());

                    debug.SetValue(null, false);
                    // The sleep before the clear lets a summary that started while debug was on
                    // finish, so it is not counted below.
                    Thread.Sleep(1100);
                    output.GetStringBuilder().Clear();
                    a.Con.putPackages(L(Pkg("z")), null);
                    Assert.True(Gate.WaitFor(() => Stored("P", "z") != null));
                    // 1.5 seconds covers more than one summary period, so empty output shows that
                    // both the command line and the summary are off.
                    Thread.Sleep(1500);
                    Assert.Equal("", output.ToString());
                }
            }
            finally
            {
                // Both are restored in finally, because the flag and Console.Out are process-wide
                // and later tests share them.
                debug.SetValue(null, false);
                Console.SetOut(console);
            }
        }
    }
}
