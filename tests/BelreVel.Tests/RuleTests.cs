/*
 * Tests the package, store and ownership rules without a running gate: GatePackage serialization
 * and escaping, refused names, the TimeStampFuzziness window of BundleDictionary, and how
 * GateBundle.dropActionOwner picks an heir. The ownership test puts hand-made connections into the
 * static GateConnections under ActionLock and clears the list afterwards.
 */
using System;
using System.Net.Sockets;
using Xunit;

namespace BelreVel.Tests
{
    /// <summary>
    /// The rules the gate's jobs rest on: packages, versions and ownership.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void PackageSurvivesSerializationAndABadStringGivesNull()
        {
            GatePackage p = ProtocolTests.Pkg("x", "payload");
            p.Version = 3;
            p.isOnline = true;
            p.TimeStamp = 1234;
            GatePackage back = GatePackage.deserialize(p.serialize());
            // Data is compared through DataOf, on a made-up packet whose second entry is the
            // serialized text.
            Assert.Equal(new object[] { "ns", "x", 1234L, true, 3, "payload" }, new object[] { back.Namespace, back.Name, back.TimeStamp, back.isOnline, back.Version, ProtocolTests.DataOf(new[] { "", p.serialize() }) });
            Assert.Equal(p.MD5, back.MD5);
            // The copy constructor gives a package that serializes the same.
            Assert.Equal(p.serialize(), new GatePackage(p).serialize());
            // serialize(false) leaves Data out, and it comes back as an empty array, not null.
            Assert.Empty(GatePackage.deserialize(p.serialize(false)).Data);
            // A third field that is not a number makes deserialize return null instead of
            // throwing.
            Assert.Null(GatePackage.deserialize("ns\r\nx\r\nnot a number"));
        }

        [Fact]
        public void EscapedStringsComeBackUnchanged()
        {
            string text = "a;b\\c\r\nd\\1";
            string[] chars = { "\r\n", ";" };
            // The same array twice: unescaping leaves it as it was.
            for (int i = 0; i < 2; i++)
            {
                string escaped = text;
                GatePackage.escapeString(chars, ref escaped);
                // Each CRLF becomes \1, each ';' becomes \2 and each backslash is doubled: "a;b"
                // gives "a\2b", "\c" gives "\\c", CRLF gives "\1", and "d\1" gives "d\\1".
                Assert.Equal("a\\2b\\\\c\\1d\\\\1", escaped);
                GatePackage.unescapeString(chars, ref escaped);
                Assert.Equal(text, escaped);
            }
        }

        [Fact]
        public void EmptyOrNulNamesAndNamespacesAreRefused()
        {
            GatePackage p = new GatePackage();
            // An empty name, a name with NUL in it and an empty namespace are each refused with
            // DalsanoException.
            Assert.Throws<DalsanoException>(() => p.Name = "");
            Assert.Throws<DalsanoException>(() => p.Name = "a\0b");
            Assert.Throws<DalsanoException>(() => p.Namespace = "");
        }

        [Fact]
        public void VersionsWithinTheFuzzinessCountAsEqual()
        {
            // With the stored bundle at 10 fuzz: 11 fuzz is at the edge and still counts as equal,
            // one tick more is newer; 9 fuzz is too old, and one tick more is not.
            long fuzz = GateConnection.TimeStampFuzziness.Ticks;
            BundleDictionary dict = new BundleDictionary();
            GateBundle stored = new GateBundle(ProtocolTests.Pkg("x"), "P");
            stored.TimeStamp = 10 * fuzz;
            dict.addGateBundle(stored);
            Func<long, GateBundle> at = t =>
            {
                GateBundle gb = new GateBundle(ProtocolTests.Pkg("x"), "P");
                gb.TimeStamp = t;
                return gb;
            };
            Assert.False(dict.isNewerVersion(at(11 * fuzz)));
            Assert.True(dict.isNewerVersion(at(11 * fuzz + 1)));
            Assert.True(dict.isTooOldVersion(at(9 * fuzz)));
            Assert.False(dict.isTooOldVersion(at(9 * fuzz + 1)));
            // A bundle the dictionary does not hold counts as newer.
            Assert.True(dict.isNewerVersion(new GateBundle(ProtocolTests.Pkg("unknown"), "P")));
        }

        static GateConnection Handler(string product, bool knowsX)
        {
            // A connection with no endpoint; an unconnected TcpClient is set as its Client.
            GateConnection c = new GateConnection(null, con => { }, false);
            c.Client = new TcpClient();
            c.isActionHandler = true;
            c.Product = product;
            if (knowsX)
                c.KnownPackages.Add("ns", new System.Collections.Generic.Dictionary<string, GatePackage> { { "x", null } });
            return c;
        }

        [Fact]
        public void DroppedOwnershipGoesOnlyToAHandlerOfTheProductThatKnowsTheBundle()
        {
            GateConnection owner = Handler("P", true), otherProduct = Handler("Q", true), unaware = Handler("P", false), heir = Handler("P", true);
            GateBundle gb = new GateBundle(ProtocolTests.Pkg("x"), "P");
            // GateConnections is static and shared, so the test fills and reads it under
            // ActionLock, the lock Client.Subscribe also takes.
            lock (BelreVelService.ActionLock)
            {
                BelreVelService.GateConnections.AddRange(new[] { owner, otherProduct, unaware, heir });
                try
                {
                    gb.ActionOwner = owner;
                    gb.dropActionOwner();
                    // The owner itself, otherProduct (product Q) and unaware (does not know x) are
                    // passed over, so heir takes ownership; the old owner no longer knows x.
                    Assert.Same(heir, gb.ActionOwner);
                    Assert.False(owner.knowsPackage("ns", "x"));

                    // Once heir forgets x, no connection qualifies as an heir.
                    heir.KnownPackages["ns"].Remove("x");
                    int pending = BelreVelService.NewActionCount;
                    gb.ScheduleAction("a");
                    gb.dropActionOwner();
                    Assert.Null(gb.ActionOwner);
                    Assert.Null(gb.ActionLog);
                    // With no heir, ownership is dropped together with the scheduled action's log,
                    // and NewActionCount is back to its value from before ScheduleAction.
                    Assert.Equal(pending, BelreVelService.NewActionCount);
                }
                finally
                {
                    // Cleared in finally, so no hand-made connections are left for later tests.
                    BelreVelService.GateConnections.Clear();
                }
            }
        }
    }
}
