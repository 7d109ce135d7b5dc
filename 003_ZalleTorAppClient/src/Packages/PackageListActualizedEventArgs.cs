/*
 * Event data for a package list refresh: the previous and new actualization times, the package
 * list, and a notification flag. All values come from the constructor, and only the previous time
 * can be changed later.
 */
using System;
using System.Collections.Generic;
using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Client.Packages
{
    public class PackageListActualizedEventArgs: EventArgs
    {
        /// <summary>
        /// Nullable, so null means no earlier actualization time was given.
        /// </summary>
        private DateTime? origActualization;
        private DateTime newActualization;
        private List<UserPackage> packages;
        private bool shouldNotify;

        public DateTime? OrigActualization
        {
            get { return origActualization; }
            set { origActualization = value;  }
        }
        public DateTime NewActualization
        {
            get { return newActualization; }
        }
        public List<UserPackage> Packages
        {
            get { return packages; }
        }
        /// <summary>
        /// Zda je třeba vůbec notifikovat -> někdy není potřeba, když se jen natahují data poprvé
        /// </summary>
        public bool ShouldNotify
        {
            get { return shouldNotify; }
        }
        public PackageListActualizedEventArgs(DateTime? lastActualized, DateTime newTime, List<UserPackage> packages, bool shouldNotify)
        {
            this.origActualization = lastActualized;
            this.newActualization = newTime;
            // The list is kept by reference, so the caller and every handler share the same list
            // and its changes.
            this.packages = packages;
            this.shouldNotify = shouldNotify;
        }
    }
}
