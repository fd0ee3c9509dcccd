using System;
using System.Collections.Generic;

namespace BelreVel
{
    /// <summary>
    /// Verwaltung der Bundles, so daß sie schnell wieder aufgefunden werden können
    /// </summary>
    public class ProductsDictionary : Dictionary<string, NamespaceDictionary>
    {
        /// <summary>
        /// Initializes a new instance of the ProductsDictionary class that is empty and has the default initial capacity.
        /// </summary>
        public ProductsDictionary() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ProductsDictionary class, that matches the given one. NamespaceDictionarys are copied by value, Bundles by reference.
        /// </summary>
        public ProductsDictionary(ProductsDictionary Original) : this(Original, false)
        { }

        /// <summary>
        /// Initializes a new instance of the ProductsDictionary class, that matches the given one. NamespaceDictionarys and contained lists are copied by value. Bundles by reference if copyContent is false
        /// </summary>
        public ProductsDictionary(ProductsDictionary Original, bool copyContent) : this()
        {
            // Each product gets a new NamespaceDictionary, so adding or removing namespaces or
            // names in the copy leaves the original untouched. Whether the bundles themselves are
            // shared depends on copyContent.
            foreach (KeyValuePair<string, NamespaceDictionary> kvp in Original)
            {
                Add(kvp.Key, new NamespaceDictionary(kvp.Value, copyContent));
            }
        }

        /// <summary>
        /// This marks a ProdukDictionary as a container for deletion records.
        /// </summary>
        public bool isDeletionMemory = false;

        /// <summary>
        /// The product entry is created on first use, so no bundle is refused at this level. The
        /// result is that of BundleDictionary.addGateBundle, which is false for an empty name.
        /// </summary>
        public bool addGateBundle(GateBundle Bundle)
        {
            // Every level takes the lock on the same BelreVelService.KnownBundles object. The
            // product, namespace and name steps therefore run as one unit for callers using that
            // lock. Monitor locks are reentrant, so the nested locks below do not block this
            // thread.
            lock (BelreVelService.KnownBundles)
            {
                if (!ContainsKey(Bundle.Product))
                {
                    Add(Bundle.Product, new NamespaceDictionary());
                }
                return this[Bundle.Product].addGateBundle(Bundle);
            }
        }

        /// <summary>
        /// For an unknown product nothing happens. Otherwise the bundle is not removed but turned
        /// into a deletion record by BundleDictionary.delGateBundle.
        /// </summary>
        public void delGateBundle(GateBundle Bundle)
        {
            lock (BelreVelService.KnownBundles)
            {
                if (ContainsKey(Bundle.Product))
                {
                    this[Bundle.Product].delGateBundle(Bundle);
                }
            }
        }

        /// <summary>
        /// Sucht zu einem Bundle-Stub-Pr&auml;difikat die entsprechenden Bundle und liefert das jeweilige Bundle.
        /// </summary>
        /// <param name="Match">Ein partiell ausgef&uuml;llter Stub</param>
        /// <param name="Product">Das Produkt, zu dem geh&ouml;rt</param>
        /// <returns>Der gefundene Bundle-Stub</returns>
        public GateBundle findGateBundle(GatePackage Match, string Product)
        {
            // The stub's Data setter hashes Match.Data, so Match.Data must not be null. Match.Name
            // and Match.Namespace must pass the setter checks as well. Only Product, Namespace and
            // Name are used for the lookup.
            GateBundle gb = new GateBundle(Match, Product);
            return findGateBundle(gb);
        }

        /// <summary>
        /// Sucht zu einem Bundle-Stub-Pr&auml;difikat die entsprechenden Bundle und liefert das jeweilige Bundle.
        /// </summary>
        /// <param name="Match">Ein Bundle-Stub, der schon f&uuml;r die Suche ausgef&uuml;llt ist</param>
        /// <returns>Der gefundene Bundle-Stub</returns>
        public GateBundle findGateBundle(GateBundle Match)
        {
            // Sichern der Original-Referenz. Die kann sich auch während des Contains-Tests noch ändern.
            lock (BelreVelService.KnownBundles)
            {
                // All three levels are checked first because indexing a missing key would throw
                // KeyNotFoundException.
                if (ContainsKey(Match.Product) && this[Match.Product].ContainsKey(Match.Namespace) && this[Match.Product][Match.Namespace].ContainsKey(Match.Name))
                {
                    GateBundle gb = this[Match.Product][Match.Namespace][Match.Name];
                    // A successful lookup counts as an access and refreshes the stored bundle's
                    // lastAccessTime, not that of Match.
                    gb.lastAccessTime = DateTime.Now;
                    return gb;
                }
                else
                {
                    // Returned when any one of product, namespace or name is missing.
                    return null;
                }
            }
        }

        /// <summary>
        /// Testet, ob eine &Uuml;bergebene Bundle neuer oder &auml;lter ist als die bereits in diesem Dictionary vorhandene. Wenn es noch keine Bundle dieser Art gibt, wird sie als neuer angesehen.
        /// </summary>
        /// <returns>true, wenn es noch kein Bundle dieser Art gibt oder das &Uuml;bergebene neuer ist</returns>
        public bool isNewerVersion(GateBundle gb)
        {
            lock (BelreVelService.KnownBundles)
            {
                if (ContainsKey(gb.Product))
                {
                    return this[gb.Product].isNewerVersion(gb);
                }
                else
                {
                    // With no entry for the product the bundle is the first of its kind and counts
                    // as newer.
                    return true;
                }
            }
        }

        /// <summary>
        /// Testet, ob eine &Uuml;bergebene Bundle &auml;lter ist als die bereits in diesem Dictionary vorhandene.
        /// </summary>
        /// <returns>true, wenn das &uuml;bergebene Bundle &auml;lter ist</returns>
        public bool isTooOldVersion(GateBundle gb)
        {
            lock (BelreVelService.KnownBundles)
            {
                if (ContainsKey(gb.Product))
                {
                    return this[gb.Product].isTooOldVersion(gb);
                }
                else
                {
                    // Without a stored counterpart nothing can be too old.
                    return false;
                }
            }
        }

        /// <summary>
        /// Testet, ob ein &Uuml;bergebenes Bundle mit einem bereits intern vorhandenen &uuml;bereinstimmt.
        /// </summary>
        /// <param name="gb">Das zu klärende GateBundle</param>
        /// <returns>true, wenn das &uuml;bergebene Bundle mit einer schon intern vorhandenen &uuml;bereinstimmt.</returns>
        public bool matches(GateBundle gb)
        {
            lock (BelreVelService.KnownBundles)
            {
                if (ContainsKey(gb.Product))
                {
                    return this[gb.Product].matches(gb);
                }
                else
                {
                    // With nothing stored for the product there is nothing to match.
                    return false;
                }
            }
        }
    }
}
