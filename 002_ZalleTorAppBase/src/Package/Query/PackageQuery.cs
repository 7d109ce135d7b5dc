using System;
using System.Collections.Generic;

namespace ZalleTor.App.Base.Package.Query {

	/// <summary>
	/// Třída, který slouží pro požadavek na informace o balíčkech.
	/// </summary>
	[Serializable]
	public class PackageQuery {

		/// <summary>
		/// Seznam uživatelů.
		/// </summary>
		/// <remarks>Pokud je null nebo prázdný, neřeší se.</remarks>
        private List<UserInfo> userList = new List<UserInfo>();

		/// <summary>
		/// Seznam balíčků, které jsou dotazovány.
		/// </summary>
        private List<Guid> queryPackageIds = new List<Guid>();

		/// <summary>
		/// Identifikátor agenta.
		/// </summary>
		/// <remarks>Nemusí se nastavit.</remarks>
		[NonSerialized]
		private Guid agentId;

		/// <summary>
		/// Indikace, že agent vyžaduje kompletní verzi balíčků.
		/// </summary>
		private bool isFullVersion;

        /// <summary>
        /// Indikace, že požadavek přišel z child serveru.
        /// </summary>
        private bool isChildServerAsking = false;

		/// <summary>
		/// Čas posledního požadavku na server.
		/// </summary>
		private DateTime? lastServerTime;

        /// <summary>
        /// Čas místního systému při zeslání požadavku.
        /// </summary>
        private DateTime queryDateTime;

		/// <summary>
		/// Indikace, že jsou požadovány i neaktivní balíčky pro nezúčastněné uživatele.
		/// </summary>
		private bool queryInActiveDevicePackages;

		/// <summary>
		/// Indikace, že jsou požadovány i smazané balíčky pro nezúčastněné uživatele.
		/// </summary>
		private bool queryDeletedDevicePackages;

		public Guid AgentId
		{
			get { return agentId; }
			set { agentId = value; }
		}

		/// <summary>
		/// agentId is NonSerialized, so after serialization across remoting it arrives as
		/// Guid.Empty and must be set again on the receiving side.
		/// </summary>
		public PackageQuery(Guid agentId) {
			this.agentId = agentId;
		}

		/// <summary>
		/// There is no setter. Callers fill the list created with the object.
		/// </summary>
		public List<UserInfo> UserList {
			get { return userList; }
		}

		public List<Guid> QueryPackageIds {
			get { return queryPackageIds; }
		}

		public bool IsFullVersion {
			get { return isFullVersion; }
			set { isFullVersion = value; }
		}

        public bool IsChildServerAsking {
            get { return isChildServerAsking; }
            set { isChildServerAsking = value; }
        }

        /// <summary>
        /// Null means there was no previous request to the server.
        /// </summary>
        public DateTime? LastServerTime {
            get { return lastServerTime; }
            set { lastServerTime = value; }
        }

        /// <summary>
        /// Holds the sender's local time and is set only by callers.
        /// </summary>
        public DateTime QueryDateTime {
            get { return queryDateTime; }
            set { queryDateTime = value; }
        }

		public bool QueryInActiveDevicePackages {
			get { return queryInActiveDevicePackages; }
			set { queryInActiveDevicePackages = value; }
		}

		public bool QueryDeletedDevicePackages {
			get { return queryDeletedDevicePackages; }
			set { queryDeletedDevicePackages = value; }
		}

	}
}
