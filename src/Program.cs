/*
 * The entry point records the executable's folder and names, then goes through the arguments.
 * Help, install and uninstall act through BelreVelService's sc helpers and return, while /service
 * switches off console mode. In console mode it starts the gate and polls the keyboard about every
 * 200 ms. That loop animates a status line, toggles debug output when "debug" is typed and stops
 * on ESC. It ends once the shutdown event is set or the connection list is empty. In service mode
 * it hands a BelreVelService to ServiceBase.Run.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;

namespace BelreVel
{

    static class Program
    {
        /// <summary>
        /// Ends with a backslash, so install can append the file name to it.
        /// </summary>
        public static string ApplicationDirectory;
        public static string ExecutableName;
        public static string ExecutableFileName;
        public static string ExecutablePath;

        /// <summary>
        /// Toggled from the console; it turns on the per-packet and statistics logging in
        /// BelreVelService.
        /// </summary>
        public static bool DebugMode = false;
        /// <summary>
        /// False only with /service; it decides how TERMINATE stops the gate.
        /// </summary>
        public static bool ConsoleMode = true;

        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main(string[] Args)
        {
            ApplicationDirectory = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\";
            ExecutableFileName = System.IO.Path.GetFileName(System.Windows.Forms.Application.ExecutablePath);
            // The name without its extension, e.g. Gate.exe gives Gate.
            ExecutableName = ExecutableFileName.Substring(0, ExecutableFileName.LastIndexOf('.'));
            ExecutablePath = System.Windows.Forms.Application.ExecutablePath;

            System.Threading.Thread.CurrentThread.Name = string.Format("{0}_main", ExecutableName);

            if (Args.Length >= 1)
            {
                // Arguments are checked in order, case-insensitively. The first help, install or
                // uninstall acts and returns, and unknown arguments are ignored.
                foreach (string arg in Args)
                {
                    switch (arg.ToLower())
                    {
                        case "/?":
                        case "/help":
                        case "?":
                        case "help":
                            Console.WriteLine(ExecutableName + " parameters:");
                            Console.WriteLine(" /install   - Install " + ExecutableName + " as an autostart service and start it immediately.");
                            Console.WriteLine(" /uninstall - Stop " + ExecutableName + " and remove the autostart service.");
                            Console.WriteLine(" /?         - Display this information.\n\r");
                            Console.WriteLine("If executed without parametes, " + ExecutableName + " starts in console mode. Users are encouraged to use the console mode for configuration and trial tasks only.");

                            return;
                        case "/install":
                        case "install":
                            Console.WriteLine("Installing service... ");
                            if (BelreVelService.GateService_install(ApplicationDirectory))
                            {
                                Console.WriteLine("done.\n");
                            }
                            else
                            {
                                Console.WriteLine("failed.\n");
                            }
                            Console.WriteLine("Starting service... ");
                            // The start is tried whatever the install returned.
                            if (BelreVelService.GateService_start())
                            {
                                Console.WriteLine("done.\n");
                            }
                            else
                            {
                                Console.WriteLine("failed.\n");
                            }
                            return;
                        case "/uninstall":
                        case "uninstall":
                            Console.WriteLine("Stopping service... ");
                            if (BelreVelService.GateService_stop())
                            {
                                Console.WriteLine("done.\n");
                            }
                            else
                            {
                                Console.WriteLine("failed.\n");
                            }
                            Console.WriteLine("Uninstalling service... ");
                            // The removal is tried whatever the stop returned.
                            if (BelreVelService.GateService_uninstall())
                            {
                                Console.WriteLine("done.\n");
                            }
                            else
                            {
                                Console.WriteLine("failed.\n");
                            }
                            return;
                        case "/service":
                        case "service":
                            // This only clears the flag; the service itself starts below.
                            Program.ConsoleMode = false;
                            break;
                    }
                }
            }

            if (Program.ConsoleMode)
            {
                Console.WriteLine(ExecutableName + ", (c)2008 by DALSANO - Germany\n\r");
                Console.WriteLine("This program enables HDGUARD and HDGUARD.master to establish");
                Console.WriteLine("a remote connection over an arbitrary TCP/IP enabled network.");
                Console.WriteLine("Please consult the manual for detailed information.\n\r");
                try
                {
                    BelreVelService gateService = new BelreVelService();
                    Console.WriteLine("Starting " + ExecutableName + " in console mode...\n\r");
                    // Returns once the listener and the Housekeeping thread are running.
                    gateService.Main();
                    Console.WriteLine("\n\rProxy running. Use parameter /? to read the help page.\n\r");
                    // The four frames are shown in turn, one per pass.
                    string[] waitChars = new string[] { "- running -", @"\ running \", "| running |", "/ running /" };

                    int pos = 0;
                    int waitInt = 200;
                    Console.WriteLine("Press ESC to stop " + ExecutableName + ".\n\r");
                    string prev = "";
                    // Each pass waits up to 200 ms on the shutdown event; the loop also ends once
                    // StopNow has cleared GateConnections.
                    do
                    {
                        // Checking KeyAvailable keeps the loop from blocking on the keyboard.
                        if (Console.KeyAvailable)
                        {

                            ConsoleKeyInfo key = Console.ReadKey(true);
                            // ESC runs StopNow, which sets the shutdown event, so the loop ends at
                            // its next check.
                            if (key.Key == ConsoleKey.Escape)
                                gateService.StopNow();
                            // The last 16 typed characters, lower-cased, are kept so the word can
                            // be spotted.
                            prev += key.KeyChar.ToString().ToLower();
                            if (prev.Length > 16)
                                prev = prev.Substring(prev.Length - 16);

                            /* ------------------------------------------------------------------- *
                             * If you like to take a deeper look at the proxy on console-basis:   *
                             * Type 'debug' while the proxy is running.                            *
                             * To disable debugging type 'debug' again.                            */
                            if (prev.EndsWith("debug"))
                            {
                                DebugMode = !DebugMode;
                                Console.WriteLine(string.Format("Debug mode turned {0}            ", DebugMode == true ? "ON" : "OFF"));
                                prev = "";
                            }
                        }

                        // The spinner is left out in debug mode so it does not mix with the log
                        // lines.
                        if (!DebugMode)
                        {
                            if (pos >= waitChars.Length)
                                pos = 0;

                            if (pos > 0)
                                waitInt = 200;
                            else
                                waitInt = 200;
                            // Count-1 leaves out the listener's own entry at index 0.
                            Console.Write(string.Format("{0} ({1} connected)\r", waitChars[pos++], BelreVelService.GateConnections.Count-1));
                        }
                    }
                    while (!BelreVelService.ShutdownEvent.WaitOne(waitInt, false) && BelreVelService.GateConnections.Count != 0);

                    Application.Exit();
                }
                catch (Exception e)
                {
                    // A failure while starting in console mode is shown in a dialog, then
                    // rethrown.
                    MessageBox.Show(e.ToString(), "BelreVel");
                    throw e;
                }
            }
            else
            {
                // Debug output is forced off in service mode.
                Program.DebugMode = false;
                BelreVelService gateService = new BelreVelService();
                ServiceBase[] voServicesToRun = new ServiceBase[] { gateService };
                // Blocks while the service runs; the service controller calls OnStart, which calls
                // Main.
                ServiceBase.Run(voServicesToRun);
            }
        }
    }
}
