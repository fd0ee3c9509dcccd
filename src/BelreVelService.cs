using System.Collections.Generic;
using System.Threading;
using System.Security.Principal;
using NetFwTypeLib;
using System.ServiceProcess;

namespace BelreVel
{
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
