/*
 * Pairs a package description with its install structure, as the agent receives it from the server
 * and as it is read or written as XML under the package_state root. Every derived flag first
 * requires IsComplete, so a state missing the package, its actual version or the structure is
 * never installable, uninstallable or launchable. IsReinstallNeeded compares this stored state
 * with a newly received one and takes its rule from the new package's reinstall mode. Equals
 * compares both parts.
 */
using System;
using System.Xml.Serialization;
using ZalleTor.App.Base.Files;

namespace ZalleTor.App.Base.Package {

	/// <summary>
	/// Informace balíčku, které ze serveru získá agent.
	/// </summary>
	[Serializable]
	[XmlRoot("package_state")]
	public class ActualPackageState : IEquatable<ActualPackageState> {

		/// <summary>
		/// Informace o balíčku.
		/// </summary>
		private Package package;

		/// <summary>
		/// Instalační struktura balíčku.
		/// </summary>
		private InstallStructure installStructure;

		/// <summary>
		/// Id balíčku.
		/// </summary>
		[XmlIgnore]
        public Guid PackageId {
            // Reads through the package field, so Package must be set before PackageId is used.
            get { return package.Id; }
        }

        /// <summary>
        /// Informace o balíčku.
        /// </summary>
        [XmlElement("package")]
		public Package Package {
			get { return package; }
			set { package = value; }
		}

		/// <summary>
		/// Instalační struktura balíčku.
		/// </summary>
		[XmlElement("install_structure")]
		public InstallStructure InstallStructure {
			get { return installStructure; }
			set { installStructure = value; }
		}

		/// <summary>
		/// Indikace, zda záznam je kompletní.
		/// </summary>
		[XmlIgnore]
		public bool IsComplete {
			get {
				return package != null &&
					package.ActualVersion != null &&
					installStructure != null;
			}
		}

		[XmlIgnore]
		public bool IsInstallable {
			get {
				// Installable when the actual version says so, or when a complete install
				// structure exists for a version that is not a network installation.
				return IsComplete ? package.ActualVersion.IsInstallable ||
					(installStructure.IsComplete && !package.ActualVersion.IsNetworkInstallation) :
					false;
			}
		}

		[XmlIgnore]
		public bool IsUninstallable {
			get {
				return IsComplete ? package.ActualVersion.IsUninstallable ||
					(installStructure.IsComplete && !package.ActualVersion.IsNetworkInstallation) :
					false;
			}
		}

		[XmlIgnore]
		public bool IsLaunchable {
			get {
				return IsComplete ? package.IsLaunchable : false;
			}
		}

		/// <summary>
		/// Metoda, která určí, zda je třeba balíček reinstalovat.
		/// </summary>
		/// <param name="newPackageState">Nový stav, který je množné změnit na aktuální.</param>
		/// <returns>True, pokud je třeba balíček reinstalovat, jinak false.</returns>
		public bool IsReinstallNeeded(ActualPackageState newPackageState) {
            // A missing new state, or a new state without a package, counts as needing a
            // reinstall.
            if (newPackageState == null || newPackageState.package == null) return true;

            ReinstallModeEnum reinstallMode = newPackageState.Package.ReinstallMode;

            switch (reinstallMode) {
                case ReinstallModeEnum.AllwaysReinstall:
					// The package is reinstalled when nothing is stored locally, when the package
					// comparison reports a change, or when the install structure differs in any
					// way.
					return package == null || installStructure == null || package.IsReinstallNeeded(newPackageState.package, reinstallMode) || !installStructure.Equals(newPackageState.installStructure);
                case ReinstallModeEnum.IgnoreFileChange:
            	case ReinstallModeEnum.IgnoreVersionChange:
					// These two modes leave the decision to the package comparison and never
					// compare install structures.
					return package.IsReinstallNeeded(newPackageState.package, reinstallMode);
                case ReinstallModeEnum.IgnoreAllChanges:
                	return false;
				default:
					// A reinstall mode added to the enum without a case here ends in an exception.
					throw new NotImplementedException("Neznámý typ reinstalace: " + reinstallMode);
            }
		}

		#region Overrides

		public override string ToString() {
			return String.Format("Package: [ {0} ] | InstallStructure: [ {1} ]",
												(package == null ? "NULL" : package.ToString()),
												(installStructure == null ? "NULL" : installStructure.ToString()));
		}

		#region IEquatable<ActualPackageState> Members

		public bool Equals(ActualPackageState other) {
            if (other == null) return false;

			// Each part counts as equal when both sides are null or when the stored part's Equals
			// accepts the other; a null on only one side means not equal.
			if (package == null ? other.package != null : !package.Equals(other.package))
				return false;

			if (installStructure == null ? other.installStructure != null : !installStructure.Equals(other.installStructure))
				return false;

			return true;
		}

		#endregion

		#endregion
	}
}
