using System.Collections.Generic;

namespace BelreVel
{
    /// <summary>
    /// Verwaltung der Bundles, so daß sie schnell wieder aufgefunden werden können
    /// </summary>
    public class NamespaceDictionary : Dictionary<string, BundleDictionary>
    {
        private static object sync = new object();

        /// <summary>
        /// Initializes a new instance of the NamespaceDictionary class that is empty and has the default initial capacity.
        /// </summary>
        public NamespaceDictionary()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the NamespaceDictionary class, that matches the given one. BundleDictionarys are copied by value, Bundles by reference.
        /// </summary>
        public NamespaceDictionary(NamespaceDictionary Original) : this(Original, false)
        { }

        /// <summary>
        /// Initializes a new instance of the NamespaceDictionary class, that matches the given one. NamespaceDictionarys and contained BundleDictionarys are copied by value. Bundles by reference if copyContent is false
        /// </summary>
        public NamespaceDictionary(NamespaceDictionary Original, bool copyContent)
            : this()
        {
            // Each namespace gets a new BundleDictionary, so the key sets of the copy and the
            // original are independent.
            foreach (KeyValuePair<string, BundleDictionary> kvp in Original)
            {
                Add(kvp.Key, new BundleDictionary(kvp.Value, copyContent));
            }
        }

        /// <summary>
        /// Bundle zu diesem NamespaceDictionary hinzufügen
        /// </summary>
        public bool addGateBundle(GateBundle Bundle)
        {
            // This is the same KnownBundles lock the ProductsDictionary takes around this call.
            // Re-entering it on the same thread does not block.
            lock (BelreVelService.KnownBundles)
            {
                // A namespace is created with its first bundle. delGateBundle never removes a
                // namespace, because deletions stay as records.
                if (!ContainsKey(Bundle.Namespace))
                {
                    Add(Bundle.Namespace, new BundleDictionary());
                }
                return this[Bundle.Namespace].addGateBundle(Bundle);
            }
        }

        /// <summary>
        /// Bundle aus diesem Dictionary entfernen
        /// </summary>
        public void delGateBundle(GateBundle Bundle)
        {
            lock (BelreVelService.KnownBundles)
            {
                // For an unknown namespace nothing happens.
                if (ContainsKey(Bundle.Namespace))
                {
                    this[Bundle.Namespace].delGateBundle(Bundle);
                }
            }
        }

        /// <summary>
        /// Testet, ob die übergebene Bundle neuer oder älter ist als die bereits in diesem Dictionary vorhandene. Wenn es noch keine Bundle dieser Art gibt, wird sie als neuer angesehen.
        /// </summary>
        /// <returns>true, wenn es noch kein Bundle dieser Art gibt oder das Übergebene neuer ist</returns>
        public bool isNewerVersion(GateBundle gb)
        {
            lock (BelreVelService.KnownBundles)
            {
                if (ContainsKey(gb.Namespace))
                {
                    return this[gb.Namespace].isNewerVersion(gb);
                }
                else
                {
                    // With no entry for the namespace the bundle is the first of its kind and
                    // counts as newer.
                    return true;
                }
            }
        }

        /// <summary>
        /// Testet, ob eine übergebene Bundle älter ist als die bereits in diesem Dictionary vorhandene.
        /// </summary>
        /// <returns>true, wenn das übergebene Bundle älter ist</returns>
        public bool isTooOldVersion(GateBundle gb)
        {
            lock (BelreVelService.KnownBundles)
            {
                if (ContainsKey(gb.Namespace))
                {
                    return this[gb.Namespace].isTooOldVersion(gb);
                }
                else
                {
                    // Without a stored counterpart nothing can be too old.
                    return false;
                }
            }
        }

        /// <summary>
        /// Testet, ob ein übergebenes Bundle mit einem bereits intern vorhandenen übereinstimmt.
        /// </summary>
        /// <param name="gb">Das zu klärende GateBundle</param>
        /// <returns>true, wenn das übergebene Bundle mit einer schon intern vorhandenen übereinstimmt.</returns>
        public bool matches(GateBundle gb)
        {
            lock (BelreVelService.KnownBundles)
            {
                if (ContainsKey(gb.Namespace))
                {
                    return this[gb.Namespace].matches(gb);
                }
                else
                {
                    // With nothing stored for the namespace there is nothing to match.
                    return false;
                }
            }
        }

        /// <summary>
        /// No lock is taken here. Namespaces missing here are taken over by reference, so that
        /// BundleDictionary is then shared with namespaceDictionary. Namespaces present in both are
        /// merged bundle by bundle.
        /// </summary>
        internal void AddRange(NamespaceDictionary namespaceDictionary)
        {
            foreach (KeyValuePair<string, BundleDictionary> nd in namespaceDictionary)
            {
                if (!ContainsKey(nd.Key))
                {
                    Add(nd.Key, nd.Value);
                }
                else
                {
                    this[nd.Key].AddRange(nd.Value);
                }
            }
        }
    }
}
