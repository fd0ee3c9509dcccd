using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The gate's state is static: one gate a process, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelreVel.Tests
{
    /// <summary>
    /// The config file, free ports and the built program, as the tests use them.
    /// </summary>
    static class Gate
    {
        public static readonly string ConfigFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HdgProxy");
        public static readonly string ConfigPath = Path.Combine(ConfigFolder, "proxy_config.bin");
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelreVel.exe");

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Writes a fresh config with a free LocalPort and returns the port. Configs save themselves
        /// when finalized, so the finalizers of earlier ones run first.
        /// </summary>
        public static int Configure(Action<BelreVelConfig> set = null)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            File.Delete(ConfigPath);
            int port = FreePort();
            BelreVelConfig config = new BelreVelConfig(true);
            config.LocalPort = port.ToString();
            if (set != null)
                set(config);
            config.save();
            return port;
        }

        /// <summary>
        /// Starts the built program (under xvfb-run for the console mode); its output is collected.
        /// </summary>
        public static Process Program(string args, StringBuilder output, bool xvfb = false, string path = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(xvfb ? "xvfb-run" : "mono", (xvfb ? "-a mono " : "") + "\"" + Exe + "\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (path != null)
                info.EnvironmentVariables["PATH"] = path + ":" + info.EnvironmentVariables["PATH"];
            Process p = Process.Start(info);
            p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// A gate in this process, on the config written by Gate.Configure.
    /// </summary>
    class RunningGate : IDisposable
    {
        public readonly int Port;
        public readonly BelreVelService Service = new BelreVelService();

        public RunningGate(Action<BelreVelConfig> set = null)
        {
            Port = Gate.Configure(set);
            Service.Main();
            // The config the gate had before saves itself when finalized: that happens now.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public void Dispose()
        {
            Service.StopNow();
        }
    }

    /// <summary>
    /// A client program: a GateConnection whose receiver collects every packet it reads.
    /// </summary>
    class Client : IDisposable
    {
        public readonly GateConnection Con;
        public readonly string Product;
        readonly List<string[]> packets = new List<string[]>();

        public Client(int port, string product, bool actions = false, string security = "", int retryMs = 0)
        {
            Product = product;
            List<string> namespaces = new List<string>();
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    Con = new GateConnection(new IPEndPoint(IPAddress.Loopback, port), Receive, product, actions, ref namespaces, security);
                    return;
                }
                catch (SocketException)
                {
                    if (watch.ElapsedMilliseconds > retryMs)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        void Receive(GateConnection con)
        {
            new Thread(() => ReadAll(con)) { IsBackground = true }.Start();
        }

        void ReadAll(GateConnection con)
        {
            while (true)
            {
                string data = "";
                try
                {
                    if (con.Read(ref data) == 0)
                        continue;
                }
                catch (Exception)
                {
                    return;
                }
                lock (packets)
                {
                    foreach (string packet in data.Split(new string[] { "\0\0" }, StringSplitOptions.RemoveEmptyEntries))
                        packets.Add(packet.Split('\0'));
                }
            }
        }

        /// <summary>
        /// Waits for a packet whose command line starts with the word command; null when none came.
        /// </summary>
        public string[] Expect(string command, int ms = 10000)
        {
            string[] found = null;
            Gate.WaitFor(() =>
            {
                lock (packets)
                    found = packets.Find(p => p[0] == command || p[0].StartsWith(command + " "));
                return found != null;
            }, ms);
            if (found != null)
                lock (packets)
                    packets.Remove(found);
            return found;
        }

        /// <summary>
        /// SETNS, and a wait until the gate has taken it.
        /// </summary>
        public void Subscribe(string ns)
        {
            Func<int> subscribed = () =>
            {
                lock (BelreVelService.ActionLock)
                    return BelreVelService.GateConnections.FindAll(c => c.Product == Product && c.NamespaceList.Contains(ns)).Count;
            };
            int before = subscribed();
            Con.setNamespaces(new List<string> { ns }, null);
            Assert.True(Gate.WaitFor(() => subscribed() > before));
        }

        public void Dispose()
        {
            try
            {
                Con.disconnect();
            }
            catch (Exception)
            {
            }
        }
    }
}
