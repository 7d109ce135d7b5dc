using System;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.CoreAPI.Variables;

namespace ZalleTor.App.Core.Clients
{
    /// <summary>
    /// Informace o klientovi GUI agenta.
    /// </summary>
    internal class ClientInfo
    {
        #region VARIABLES

        /// <summary>
        /// ID klienta.
        /// </summary>
        private Guid id;

        /// <summary>
        /// Čas poslední aktivity GUI agenta.
        /// </summary>
        private DateTime lastActivity;

        /// <summary>
        /// Informace o uživateli.
        /// </summary>
        private UserInfo userInfo;

        /// <summary>
        /// Proměnné klienta GUI agenta.
        /// </summary>
        private ClientVariables variables;

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Id klienta.
        /// </summary>
        public Guid Id
        {
            get { return id; }
        }

        /// <summary>
        /// Čas poslední aktivity klienta GUI agenta.
        /// </summary>
        public DateTime LastActivity
        {
            get { return lastActivity; }
            // Setting this keeps the client from expiring; callers write it on each contact from
            // the GUI agent.
            set { lastActivity = value; }
        }

        /// <summary>
        /// Informace o uživateli.
        /// </summary>
        public UserInfo UserInfo
        {
            get { return userInfo; }
        }

        /// <summary>
        /// Proměnné klienta GUI agenta.
        /// </summary>
        public ClientVariables Variables
        {
            get { return variables; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Konstruktor instance objektu informace o klientovi.
        /// </summary>
        /// <param name="id">Id klienta GUI agenta.</param>
        /// <param name="userInfo">Informace o uživateli.</param>
        /// <param name="variables">Proměnné klienta GUI agenta.</param>
        /// <param name="lastActivity">Čas poslední aktivity klienta GUI agenta.</param>
        internal ClientInfo(Guid id, UserInfo userInfo, ClientVariables variables, DateTime lastActivity)
        {
            // Fields are set once here and only Id-style getters are exposed, so id, user info and
            // variables stay fixed for the life of the record.
            this.id      = id;
            this.userInfo   = userInfo;
            this.variables  = variables;

            // nastavení posledního přístupu
            this.lastActivity = lastActivity;
        }

        #endregion
    }
}
