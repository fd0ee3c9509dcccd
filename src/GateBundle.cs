using System;
using System.Collections.Generic;

namespace BelreVel
{
    /// <summary>
    /// A pending action text, stamped with UTC ticks when it is created.
    /// </summary>
    public class GateAction
    {
        public Int64 TimeStamp;
        public string ActionString;

        public GateAction(string ActionString)
        {
            TimeStamp = DateTime.UtcNow.Ticks;
            this.ActionString = ActionString;
        }
    }
    
    /// <summary>
    /// A package tied to a Product, with a queue of pending actions and at most one connection that
    /// carries them out.
    /// </summary>
    public class GateBundle : GatePackage
    {
        /// <summary>
        /// Product, zu dem dieses Bundle nebst Datensatz gehört.
        /// </summary>
        public string Product;

        /// <summary>
        /// Eine Queue von Aktionen, die noch zu erfüllen sind. Die entsprechenden Elemente werden von hinten aufgefüllt und von vorn abgearbeitet.
        /// </summary>
        public List<GateAction> ActionLog;

        /// <summary>
        /// Ein Objekt, zu dem es eine Aktions-Verbindung gibt.
        /// </summary>
        private GateConnection _actionOwner;

        /// <summary>
        /// Mit der Eigenschaft ActionOwner wird definiert, wer die aktiven Operationen für dieses Bundle durchführt.
        /// Passiv verwaltet, referenziert ActionOwner nur eine Connection, die Aktionen bekommt, deshalb kann zu jedem
        /// Zeitpunkt nur eine Connection als ActionOwner enthalten sein.
        /// </summary>
        public GateConnection ActionOwner
        {
            get
            {
                return _actionOwner;
            }
            set
            {
                // Releasing ownership goes through dropActionOwner, which also removes the owner's
                // KnownPackages entry and settles the ActionLog.
                if (value == null) throw new DalsanoException("ActionOwner mustn't be set to null manually. Use dropActionOwner() instead.");

                lock (BelreVelService.ActionLock)
                {
                    // This bundle is registered in the new owner's KnownPackages under Namespace
                    // and Name unless that name is already there. The previous owner's entry is
                    // not removed here.
                    if (!value.KnownPackages.ContainsKey(Namespace))
                    {
                        value.KnownPackages.Add(Namespace, new Dictionary<string, GatePackage>());
                        value.KnownPackages[Namespace].Add(Name, this);
                    }
                    else if (!value.KnownPackages[Namespace].ContainsKey(Name))
                    {
                        value.KnownPackages[Namespace].Add(Name, this);
                    }
                }
                // Having an owner marks the bundle online.
                _actionOwner = value;
                isOnline = true;
            }
        }

        private object sync = new object();

        internal bool deleted = false;

        internal DateTime lastAccessTime = DateTime.Now;

        /// <summary>
        /// Initializes a new instance of the GateBundle class, that is empty.
        /// </summary>
        public GateBundle()
        {
        }

        /// <summary>
        /// Initializes a new instance of the GateBundle class, that is basically builded from the given one. 
        /// </summary>
        public GateBundle(GatePackage aPackage, string Product)
        {
            Data = aPackage.Data;
            MD5 = aPackage.MD5;
            Name = aPackage.Name;
            Namespace = aPackage.Namespace;
            this.Product = Product;
            isLocal = aPackage.isLocal;
            isOnline = aPackage.isOnline;
            Version = aPackage.Version;
            TimeStamp = aPackage.TimeStamp;
        }

        /// <summary>
        /// Gibt das Ownerschaftsrecht an eine andere passende Connection ab oder entfernt es.
        /// </summary>
        public void dropActionOwner()
        {
            // The search is for another connected action handler of the same product that already
            // knows this bundle by namespace and name. The first one found takes over.
            lock (BelreVelService.ActionLock)
            {
                foreach (GateConnection gc in BelreVelService.GateConnections)
                {
                    if (gc.isConnected && gc.isActionHandler && gc != ActionOwner && gc.Product == Product && gc.KnownPackages.ContainsKey(Namespace) && gc.KnownPackages[Namespace].ContainsKey(Name))
                    {
                        if (ActionOwner != null)
                        {
                            // Connection gefunden, alte Connection freigeben, neue setzen, fertig
                            if (ActionOwner.KnownPackages.ContainsKey(Namespace) && ActionOwner.KnownPackages[Namespace].ContainsKey(Name))
                            {
                                ActionOwner.KnownPackages[Namespace].Remove(Name);
                            }
                        }
                        // The ActionLog is kept, so pending actions move to the new owner.
                        ActionOwner = gc;
                        return;
                    }
                }
                // With no successor, pending actions are discarded. They are subtracted from
                // NewActionCount so the counter keeps matching the queued actions.
                if (ActionLog != null)
                {
                    BelreVelService.NewActionCount -= ActionLog.Count;
                    ActionLog = null;
                }
                if (ActionOwner != null)
                {
                    // Nichts gefunden, alte Connection freigeben, ActionOwner auf null setzen, fertig
                    if (ActionOwner.KnownPackages.ContainsKey(Namespace) && ActionOwner.KnownPackages[Namespace].ContainsKey(Name))
                    {
                        ActionOwner.KnownPackages[Namespace].Remove(Name);
                    }
                    // The backing field is written because the property refuses null.
                    _actionOwner = null;
                    isOnline = false;
                }
            }
        }

        /// <summary>
        /// Die Aktion wird ins Pending-Log aufgenommen.
        /// </summary>
        /// <param name="ActionString">Der Text der auszuführenden Aktion, Standard-Format.</param>
        public void ScheduleAction(string ActionString)
        {
            lock (BelreVelService.ActionLock)
            {
                // The queue is created lazily. It is null when nothing is pending or after the
                // owner was dropped without a successor.
                if (ActionLog == null) ActionLog = new List<GateAction>();
                ActionLog.Add(new GateAction(ActionString));
                BelreVelService.NewActionCount++;
                BelreVelService.ActionsPerSecondCounter++;
                // A bundle is listed once in ActionBundles, however many actions it queues.
                if (!BelreVelService.ActionBundles.Contains(this))
                {
                    BelreVelService.ActionBundles.Add(this);
                }
            }
        }

        public void sendAction(GateAction action)
        {
            lock (BelreVelService.ActionLock)
            {
                // ActionOwner and ActionLog must both be set. The action is removed only after the
                // owner's sendAction returns, so it stays queued if that call throws.
                ActionOwner.sendAction(action.ActionString, this, null);
                ActionLog.Remove(action);
            }
        }

        public GatePackage ToGatePackage(GateConnection con)
        {
            GatePackage retval = new GatePackage();
            // Each setter here stamps the current time and the Data setter rehashes. MD5 is then
            // taken from this bundle and TimeStamp is copied last. Data must not be null.
            retval.Data = Data;
            retval.MD5 = MD5;
            retval.Name = Name;
            retval.Namespace = Namespace;
            retval.Version = Version;
            try
            {
                lock (BelreVelService.KnownBundles)
                {
                    // uSetBundleIsLocal may update this bundle's flags for con before they are
                    // copied. On any exception the package is reported as neither local nor
                    // online.
                    BelreVelService.uSetBundleIsLocal(this, con);
                    retval.isLocal = this.isLocal;
                    retval.isOnline = this.isOnline;
                }
            }
            catch (Exception)
            {
                retval.isLocal = false;
                retval.isOnline = false;
            }
            retval.TimeStamp = TimeStamp;
            return retval;
        }
    }
}
