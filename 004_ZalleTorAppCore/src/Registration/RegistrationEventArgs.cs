using System;
using ZalleTor.App.Core.Clients;

namespace ZalleTor.App.Core.Registration
{
    /// <summary>
    /// Argumenty události dokončení registrace agenta.
    /// </summary>
    public class RegistrationEventArgs : EventArgs
    {
        #region CONSTRUCTORS

        /// <summary>
        /// oldRegistrationId is the ID loaded before registration; Guid.Empty there means the agent
        /// had none stored.
        /// </summary>
        public RegistrationEventArgs(Guid oldRegistrationId, Guid serverRegistrationId, Guid securityToken)
        {
            this.oldRegistrationId = oldRegistrationId;
            this.serverRegistrationId = serverRegistrationId;
            this.securityToken = securityToken;
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Indikuje že registrační ID se changlo.
        /// </summary>
        public Boolean RegistrationChanged { get { return (oldRegistrationId != serverRegistrationId); } }

        /// <summary>
        /// Indikuje že jde o první registraci agenta k serveru
        /// (tj. nemá v konfiguráku žádné registrační ID).
        /// </summary>
        public Boolean FirstRegistration { get { return (oldRegistrationId == Guid.Empty); } }

        /// <summary>
        /// Staré registrační ID.
        /// </summary>
        public Guid OldRegistrationId { get { return oldRegistrationId; } }

        private Guid oldRegistrationId;

        /// <summary>
        /// ID agenta na serveru.
        /// </summary>
        public Guid ServerRegistrationId { get { return serverRegistrationId; } }

        private Guid serverRegistrationId;

        /// <summary>
        /// Bezpečností token pro podepisování dokladů, které agent nahrává na server.
        /// </summary>
        public Guid SecurityToken { get { return securityToken; } }

        private Guid securityToken;

        #endregion
    }
}
