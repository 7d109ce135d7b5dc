using System;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;

namespace ZalleTor.App.Core.Packages.Installations
{
    /// <summary>
    /// Argumenty udalosti instalace balika
    /// </summary>
    internal class InstallationEventArgs : EventArgs
    {
        /// <summary>
        /// Identifikator balika
        /// </summary>
        private Guid packageId;

        /// <summary>
        /// Balik
        /// </summary>
        private Package package;

        /// <summary>
        /// Prihlaseny uzivatel
        /// </summary>
        private UserInfo user;

        /// <summary>
        /// Zda se balík nainstaloval
        /// </summary>
        private bool installed;

        /// <summary>
        /// Zda je vyzadovan restart k dokonceni instalace
        /// </summary>
        private bool restartRequired;

        /// <summary>
        /// Identifikator balika
        /// </summary>
        public Guid PackageId
        {
            get { return this.packageId; }
        }

        /// <summary>
        /// Balik
        /// </summary>
        internal Package Package
        {
            get { return this.package; }
        }

        /// <summary>
        /// Prihlaseny uzivatel
        /// </summary>
        public UserInfo User
        {
            get { return this.user; }
        }

        /// <summary>
        /// Priznak instalace
        /// </summary>
        internal bool Installed
        {
            get { return this.installed; }
        }

        /// <summary>
        /// Priznak nutnosti restartu po dokončení instalaci
        /// </summary>
        internal bool RestartRequired
        {
            get { return this.restartRequired; }
        }

        /// <summary>
        /// Priznak, že balík lze okamžitě spustit.
        /// </summary>
        internal bool IsLaunchable
        {
            // Only true for an installed package whose Package object is present and itself
            // launchable.
            get { return this.installed && this.package != null && this.package.IsLaunchable; }
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        internal InstallationEventArgs(Guid packageId, Package package, UserInfo user, bool installed)
        {
            this.packageId = packageId;
            this.package = package;
            this.user = user;
            this.installed = installed;
            // A restart is required only after a successful install and only when the actual
            // version asks for one; missing package or version means no restart.
            this.restartRequired = installed && package != null && package.ActualVersion != null && package.ActualVersion.RestartRequired;
        }
    }
}
