using System;
using System.Collections.Generic;

namespace BelreVel
{
    /// <summary>
    /// Verwaltung der Bundles, so daß sie schnell wieder aufgefunden werden können
    /// </summary>
    public class BundleDictionary : Dictionary<string, GateBundle>
    {
        private static object sync = new object();

        /// <summary>
        /// Initializes a new instance of the BundleDictionary class that is empty and has the default initial capacity.
        /// </summary>
        public BundleDictionary()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the BundleDictionary class, that matches the given one. Bundles are copied by reference only!
        /// </summary>
        public BundleDictionary(BundleDictionary Original) : this(Original, false)
        { }

        /// <summary>
        /// Initializes a new instance of the BundleDictionary class, that matches the given one. Bundles are copied by reference if copyContent is false
        /// </summary>
        public BundleDictionary(BundleDictionary Original, bool copyContent) : this()
        {
            // Entries are re-keyed by bundle Name through addGateBundle, so entries with an empty
            // name are dropped. With copyContent the bundles are new objects, but they share the
            // original Data arrays. ActionLog and ActionOwner are not carried over.
            foreach (KeyValuePair<string, GateBundle> kvp in Original)
            {
                if(copyContent)
                {
                    addGateBundle(new GateBundle(kvp.Value, kvp.Value.Product));
                }
                else
                {
                    addGateBundle(kvp.Value);
                }
            }
        }

        /// <summary>
        /// Fügt ein GateBundle zu einem BundleDictionary hinzu.
        /// <param name="Bundle">Das hinzuzufügende Bundle</param>
        /// <returns>true im Falle einer gelungenen Hinzufügung</returns>
        /// </summary>
        public bool addGateBundle(GateBundle Bundle)
        {
            // Synchronisation der Gesamtoperation ist zu keinem Zeitpunkt überflüssig
            lock (sync)
            {
                // An empty name is refused and yields false.
                if (Bundle.Name != "")
                {
                    if (ContainsKey(Bundle.Name))
                    {
                        // The newcomer takes over the replaced bundle's ActionOwner, so the
                        // connection responsible for this name is kept. The replaced bundle's
                        // ActionLog is not carried over.
                        if (this[Bundle.Name].ActionOwner != null)
                        {
                            Bundle.ActionOwner = this[Bundle.Name].ActionOwner;
                        }
                        // Add throws on an existing key, so the old entry is removed first.
                        Remove(Bundle.Name);
                    }
                    Bundle.lastAccessTime = DateTime.Now;
                    Add(Bundle.Name, Bundle);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Entfernt ein Bundle aus einem Bundledictionary.
        /// </summary>
        /// <param name="Bundle">Das zu entfernende Bundle</param>
        public void delGateBundle(GateBundle Bundle)
        {
            // Ownership is released first: it either moves to another handler or pending actions
            // are dropped. The bundle then stays as a deletion record under its name, even if the
            // name was not present before.
            Bundle.dropActionOwner();
            Bundle.deleted = true;
            Bundle.lastAccessTime = DateTime.Now;
            Bundle.TimeStamp += GateConnection.TimeStampFuzziness.Ticks;
            // The Data setter hashes the empty array and sets TimeStamp to the current UTC time.
            Bundle.Data = new Byte[0];
            addGateBundle(Bundle);
        }

        /// <summary>
        /// liefert einen BundleToDel-Array nach GateConnection-Bestimmung
        /// </summary>
        /// <param name="con">Die GateConnection, für die abgefragt wird</param>
        /// <returns>Der BundleToDeleteArray</returns>
        public List<GatePackage> ToDeletionsList(GateConnection con)
        {
            // The count is an upper bound on the capacity, since only deletion records are
            // returned.
            List<GatePackage> PackageList = new List<GatePackage>(Count);
            lock (BelreVelService.KnownBundles)
            {
                foreach (KeyValuePair<string, GateBundle> kv in this)
                {
                    if (kv.Value.deleted)
                    {
                        PackageList.Add(kv.Value.ToGatePackage(con));
                    }
                }
            }
            return (PackageList);
        }

        /// <summary>
        /// liefert einen BundleArray nach GateConnection-Bestimmung
        /// </summary>
        /// <param name="con">Die GateConnection, für die abgefragt wird</param>
        /// <returns>Der BundleArray</returns>
        public List<GatePackage> ToPackageList(GateConnection con)
        {
            List<GatePackage> PackageList = new List<GatePackage>(Count);
            lock (BelreVelService.KnownBundles)
            {
                foreach (KeyValuePair<string, GateBundle> kv in this)
                {
                    if (!kv.Value.deleted)
                    {
                        PackageList.Add(kv.Value.ToGatePackage(con));
                    }
                }
            }
            return (PackageList);
        }

        /// <summary>
        /// Testet, ob ein übergebenes GateBundle neuer ist als die internen Pendents oder das erste seiner Art. TimeStamps, die nahezu identisch sind (TimeFuzzyness) werden als gleich betrachtet.
        /// </summary>
        /// <param name="gb">Das zu untersuchende GateBundle</param>
        /// <returns>true, wenn das übergebene GateBundle neuer ist als die internen Pendents</returns>
        public bool isNewerVersion(GateBundle gb)
        {
            lock (BelreVelService.KnownBundles)
            {
                // Stamps within the fuzziness count as equal. With a stored stamp of 1000 and a
                // fuzziness of 50, 1050 is not newer and 1051 is. A missing name counts as newer.
                if (ContainsKey(gb.Name) && gb.TimeStamp <= this[gb.Name].TimeStamp + GateConnection.TimeStampFuzziness.Ticks)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Testet, ob ein übergebenes GateBundle älter ist als die internen Pendents. 
        /// </summary>
        /// <param name="gb">Das zu untersuchende GateBundle</param>
        /// <returns>true, wenn das übergebene GateBundle älter ist als die internen Pendents</returns>
        public bool isTooOldVersion(GateBundle gb)
        {
            lock (BelreVelService.KnownBundles)
            {
                // With a stored stamp of 1000 and a fuzziness of 50, 950 is too old. Stamps from
                // 951 to 1050 are neither too old nor newer.
                if (ContainsKey(gb.Name) && gb.TimeStamp <= this[gb.Name].TimeStamp - GateConnection.TimeStampFuzziness.Ticks)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Testet, ob ein übergebenes Bundle mit einem bereits intern vorhandenen übereinstimmt.
        /// </summary>
        /// <param name="gb">Das zu klärende GateBundle</param>
        /// <returns>true, wenn das übergebene Bundle mit einer schon intern vorhandenen übereinstimmt.</returns>
        public bool matches(GateBundle gb)
        {
            int i = 0;

            lock (BelreVelService.KnownBundles)
            {
                if (!ContainsKey(gb.Name)) return false;
                // The comparison runs over the length of gb's hash. The stored hash must be at
                // least as long. An empty gb.MD5 matches any stored bundle of that name.
                for (i = 0; i < gb.MD5.Length; i++)
                {
                    if (this[gb.Name].MD5[i] != gb.MD5[i]) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Missing names are added, and existing ones are replaced only when newer beyond the
        /// fuzziness. Bundles are taken by reference, and ownership moves as in addGateBundle.
        /// </summary>
        internal void AddRange(BundleDictionary bundleDictionary)
        {
            foreach (KeyValuePair<string, GateBundle> gp in bundleDictionary)
            {
                if (!ContainsKey(gp.Key))
                {
                    addGateBundle(gp.Value);
                }
                else if (isNewerVersion(gp.Value))
                {
                    addGateBundle(gp.Value);
                }
            }
        }
    }
}
