using System;
using System.Xml.Serialization;

using ZalleTor.App.Base.Package;

namespace ZalleTor.App.Core.Packages.Registry
{
	/// <summary>
	/// Datová entita reprezentující balíček v registru.
	/// </summary>
	[XmlRoot("registry_item")]
	public class RegistryItem: ICloneable
	{
		#region Privatni datove polozky

		/// <summary>
		/// Stav položky v registru.
		/// </summary>
		private RegistryItemStateEnum itemState;

		/// <summary>
		/// Datum poslední instalace.
		/// </summary>
		private DateTime installationDate;

        /// <summary>
        /// Informace o balíčku.
        /// </summary>
        private ActualPackageState packageState;

        /// <summary>
        /// Automaticky vypočítané datum a čas, ve kterém bude aktivován časovač spuštění balíčku.
        /// </summary>
        private DateTime? packageTimingNextRunDate;

		#endregion

		#region Verejne vlastnosti

        /// <summary>
        /// ID balíčku.
        /// </summary>
        [XmlIgnore]
        public Guid PackageId
        {
            get { return this.packageState.Package.Id; }
        }

        /// <summary>
        /// Název balíčku.
        /// </summary>
        [XmlIgnore]
        public string PackageName
        {
            get { return this.packageState.Package.Name; }
        }

		/// <summary>
		/// Stav položky v registru.
		/// </summary>
        [XmlAttribute("item_state")]
        public RegistryItemStateEnum ItemState
		{
			get
			{
				return this.itemState;
			}
			set
			{
				this.itemState = value;
			}
		}

		/// <summary>
		/// Datum poslední instalace.
		/// </summary>
        [XmlAttribute("installation_date")]
        public DateTime InstallationDate
        {
			get
			{
				return this.installationDate;
			}
			set
			{
				this.installationDate = value;
			}
		}

        /// <summary>
        /// Aktuální stav balíčku.
        /// </summary>
        [XmlElement("package_state")]
        public ActualPackageState PackageState
		{
			get
			{
		        return this.packageState;
	        }
	        set
	        {
		        this.packageState = value;
		    }
		}

        /// <summary>
        /// Datum a čas, ve kterém by byl spuštěn nejbližší časovač balíčku.
        /// </summary>
        [XmlElement("package_timing_next_run_date")]
        public DateTime? PackageTimingNextRunDate
        {
            get { return this.packageTimingNextRunDate; }
            set { this.packageTimingNextRunDate = value; }
        }

        /// <summary>
        /// Příznak nainstalovaného balíčku (včetně balíčků u kterých selhala odinstalace).
        /// </summary>
        [XmlIgnore]
        public bool IsInstalled
        {
            // A package whose uninstallation failed still counts as installed, so it can be
            // uninstalled again.
            get { return this.ItemState == RegistryItemStateEnum.Installed || this.ItemState == RegistryItemStateEnum.UninstallationFailed; }
        }

        /// <summary>
        /// Příznak selhání poslední instalace balíčku (včetně selhání závislosti).
        /// </summary>
        [XmlIgnore]
        public bool LastInstallationFailed
        {
            // itemState and ItemState read the same field, so mixing them does not change the
            // result.
            get { return this.itemState == RegistryItemStateEnum.InstallationFailed || this.ItemState == RegistryItemStateEnum.DependencyFailed; }
        }

        /// <summary>
        /// Příznak nainstalovaného a možnost odinstalovat balíček.
        /// </summary>
        [XmlIgnore]
        public bool IsUninstallable
        {
            // The null check keeps a registry item with no package state from throwing.
            get { return this.IsInstalled && this.packageState != null && this.packageState.IsUninstallable; }
        }

		#endregion

        /// <summary>
        /// Two null states count as equal; a single null never does.
        /// </summary>
        public bool PackageStateEquals(ActualPackageState otherPackageState)
        {
            if (this.packageState == null || otherPackageState == null)
                return this.packageState == otherPackageState;

            return this.packageState.Equals(otherPackageState);
        }

	    /// <summary>
	    /// Returns Actual state indepoendent reinstall flag
	    /// </summary>
	    /// <param name="newPackageState">New dependented package state</param>
        public bool IsReinstallNeeded(ActualPackageState newPackageState)
        {
            // Any state other than Installed, including UninstallationFailed, always asks for a
            // reinstall.
            if (this.itemState != RegistryItemStateEnum.Installed)
                return true;

	        var localPackageState = this.packageState;
            // No local state with no new state means no reinstall; a new state after none means
            // reinstall.
            if (localPackageState == null)
                return newPackageState != null;
            if (newPackageState == null)
                return true;

            // The new package's mode decides (ActualPackageState.IsReinstallNeeded).
            return localPackageState.IsReinstallNeeded(newPackageState);
        }
        

        #region ICloneable implementace

        /// <summary>
		/// Implementace rozhraní ICloneable.
		/// </summary>
		object ICloneable.Clone()
		{
			return this.Clone();
		}

		/// <summary>
		/// Implementace rozhraní ICloneable.
		/// </summary>
		public RegistryItem Clone()
		{
			RegistryItem newItem = new RegistryItem();

			newItem.installationDate = this.installationDate;
			newItem.itemState = this.itemState;
		    // The package state is shared by reference, not copied, so changes to it show up in
		    // both items.
		    newItem.packageState = this.packageState;
		    newItem.packageTimingNextRunDate = this.packageTimingNextRunDate;

			return newItem;
		}

		#endregion
	}
}
