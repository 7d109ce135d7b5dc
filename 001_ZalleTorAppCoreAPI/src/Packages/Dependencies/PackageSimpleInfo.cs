/*
 * Minimal serializable description of a package, by id, name and hidden flag, used for the entries
 * of a predecessor list.
 */
using System;

namespace ZalleTor.App.CoreAPI.Packages.Dependencies {
    [Serializable]
    public class PackageSimpleInfo {
        private Guid packageId;

        private string name;
        private bool isHidden;

        public Guid PackageId {
            get { return packageId; }
            set { packageId = value; }
        }
        public string Name {
            get { return name; }
            set { name = value; }
        }
        public bool IsHidden {
            get { return isHidden; }
            set { isHidden = value; }
        }

        /// <summary>
        /// The parameter id fills PackageId. The parameterless constructor below leaves Guid.Empty,
        /// a null name and false.
        /// </summary>
        public PackageSimpleInfo(Guid id, string name, bool isHidden) {
            this.packageId = id;
            this.name = name;
            this.isHidden = isHidden;
        }
        public PackageSimpleInfo() { }
    }
}
