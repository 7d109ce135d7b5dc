using System;
using ZalleTor.App.Base.Evidence;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.CoreAPI.Variables;

namespace ZalleTor.App.CoreAPI.Packages {
    /// <summary>
    /// A request to install, update or uninstall one package for one user. It is serializable so it
    /// can be passed between the client and the agent and kept in the install queue. Most fields
    /// are set only by the constructor.
    /// </summary>
    [Serializable]
    public class InstallationRequest : IEquatable<InstallationRequest>
    {
        private Guid packageId;
        private UserInfo user;
        /// <summary>
        /// The authenticated user can differ from the user who submitted the request. Both are kept
        /// so the operation can run for one user on behalf of the other.
        /// </summary>
        private UserInfo submitter; // povodni uzivatel
        private bool isUninstall;
        private bool deleteAfterUninstall;
        private bool isUpdate;
        private bool isIAudit;
        private bool refreshPackageState;
        private InstallRecordOperationEnum operationType;
        /// <summary>
        /// Starts at 1 because the first run already counts as an attempt. The setter lets the
        /// queue count retries.
        /// </summary>
        private int attemptsCount = 1;
        private DateTime created;
        private ClientVariables clientVariables;

        

        /// <summary>
        /// Identifikátor balíčku, který se má provést.
        /// </summary>
        public Guid PackageId
        {
            get { return packageId; }
        }
        /// <summary>
        /// Autentizovaný uživatel.
        /// </summary>
        public UserInfo User
        {
            get { return user; }
        }
        /// <summary>
        /// Uživatel, který zadal požadavek o zpracování. 
        /// </summary>
        public UserInfo Submitter
        {
            get { return submitter; }
        }
        /// <summary>
        /// Příznak, že se bude balíček odinstalovávat.
        /// </summary>
        public bool IsUninstall
        {
            get { return isUninstall; }
        }
        /// <summary>
        /// Příznak, že se má balíček smazat, po provedení operace odinstalace.
        /// </summary>
        public bool DeleteAfterUninstall
        {
            get { return deleteAfterUninstall; }
        }
        /// <summary>
        /// Vrací aktuální počet pokusů o instalaci.
        /// </summary>
        public Int32 AttemptsCount
        {
            get { return attemptsCount; }
            set { attemptsCount = value; }
        }
        /// <summary>
        /// Je tato instalace aktualizací?
        /// </summary>
        public bool IsUpdate
        {
            get
            {
                return isUpdate;
            }
        }
        /// <summary>
        /// Provádí se nastavení instalačního práva k balíčku?
        /// </summary>
        public bool IsIAudit
        {
            get { return isIAudit; }
        }
        /// <summary>
        /// Příznak, že se má po provedení instalace obnovit stav balíčků na daném počítači.
        /// </summary>
        public bool RefreshPackageState
        {
            get { return refreshPackageState; }
        }
        public InstallRecordOperationEnum OperationType
        {
            get { return operationType; }
        }
        /// <summary>
        /// Popis tohoto požadavku.
        /// </summary>
        public string RequestDescription
        {
            // Only the uninstall flag is checked. An update or IAudit request is still described
            // as "Instalace".
            get
            {
                if (isUninstall) {
                    return "Odinstalace";
                }
                else
                {
                    return "Instalace";
                }
            }
        }
        /// <summary>
        /// Čas vytvoření požadavku na instalaci.
        /// </summary>
        public DateTime Created
        {
            get
            {
                return created;
            }
            set
            {
                created = value;
            }
        }
        public ClientVariables ClientVariables
        {
            get
            {
                return this.clientVariables;
            }
            set
            {
                this.clientVariables = value;
            }
        }



        /// <summary>
        /// Vytvoří novou instanci.
        /// </summary>
        public InstallationRequest(Guid packageId, UserInfo user, UserInfo submitter, InstallRecordOperationEnum operationType, bool uninstall, bool deleteAfterUninstall, bool refreshPackageState, bool isUpdate, bool isIAudit)
        {
            this.packageId = packageId;
            this.user = user;
            this.submitter = submitter;
            this.operationType = operationType;
            this.isUninstall = uninstall;
            this.isUpdate = isUpdate;
            this.deleteAfterUninstall = deleteAfterUninstall;
            this.refreshPackageState = refreshPackageState;
            this.isIAudit = isIAudit;
            // The creation time is local time (DateTime.Now), not UTC, so compare it only with
            // other local timestamps.
            this.created = DateTime.Now;
        }
        /// <summary>
        /// The parameterless constructor leaves every flag false and the package id empty, and it
        /// sets only the creation time.
        /// </summary>
        public InstallationRequest() {
            this.created = DateTime.Now;
        }
        /// <summary>
        /// Two requests are equal when they have the same package, the same user and the same
        /// install/uninstall direction. Submitter, update flag, operation type and timestamps are
        /// ignored, so list lookups such as Contains treat an update and an install of the same
        /// package as the same request. The user field is dereferenced, so it must be set on this
        /// instance.
        /// </summary>
        public bool Equals(InstallationRequest other)
        {
            if (other == null) {
                return false;
            }
            return (packageId == other.packageId) && (user.Equals(other.user)) && (isUninstall == other.isUninstall);
        }
    }
}
