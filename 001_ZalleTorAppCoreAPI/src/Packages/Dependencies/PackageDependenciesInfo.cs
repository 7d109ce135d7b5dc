/*
 * Describes a package by id together with a list of predecessor packages, each given as a
 * PackageSimpleInfo, and reports whether all of those predecessors are hidden. The service
 * contract passes it out of InstallApplication and GetApplicationLaunchInfo and accepts it back in
 * ProcessDependencies.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.CoreAPI.Packages.Dependencies
{
    [Serializable]
    public class PackageDependenciesInfo
    {

        private Guid packageId;

        private List<PackageSimpleInfo> predecessors = new List<PackageSimpleInfo>();

        public Guid PackageId
        {
            get
            {
                return packageId;
            }
            set
            {
                packageId = value;
            }
        }
        /// <summary>
        /// There is only a getter, so callers change the list in place; it is never null, because
        /// it is created with the object.
        /// </summary>
        public List<PackageSimpleInfo> Predecessors
        {
            get
            {
                return predecessors;
            }
        }
        /// <summary>
        /// Zjistí a vrátí, zda jsou všechny předchůdci balíčku skryté.
        /// </summary>
        public bool AllHidden
        {
            // An empty predecessor list yields true, because the loop never meets a visible entry.
            get
            {
                foreach (PackageSimpleInfo predecessor in predecessors)
                {
                    if (!predecessor.IsHidden)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public PackageDependenciesInfo(Guid packageId)
        {
            this.packageId = packageId;
        }
    }
}
