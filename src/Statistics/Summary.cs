/*
 * One pass's statistics, filled by summarize and printed field by field in debug mode.
 */
namespace BelreVel.Statistics
{
    public struct Summary
    {
        /// <summary>
        /// Incoming counts accepted connections, remote ones included; outgoing counts the links
        /// this gate opened.
        /// </summary>
        public short ConnectionsIn;
        public short ConnectionsOut;

        public short Products;

        public int Namespaces;

        public long Packages;

        public long TotalMemory;

        /// <summary>
        /// These values are per second, as Housekeeping calls summarize about once a second.
        /// </summary>
        public int IncomingPackagesPerSecond;
        public int OutgoingPackagesPerSecond;
        public int ActionsPerSecond;
        public int IncomingHeadsPerSecond;
        public bool ConsoleMode;
    }
}
