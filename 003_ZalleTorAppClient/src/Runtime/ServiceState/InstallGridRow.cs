/*
 * Wraps an installation request as a display row. The package name comes from PackageCache, which
 * falls back to the id text, and the submitter name is null when there is no submitter.
 */
using System;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Client.Packages;
using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Client.Runtime.ServiceState {
	internal class InstallGridRow {
		private InstallationRequest data;
		public InstallationRequest Data {
			get { return data; }
		}

		public string PackageName {
			get { return PackageCache.GetPackageName(data.PackageId); }
		}

		public string UserName {
			get {
				UserInfo submitter = data.Submitter;
				return submitter != null ? submitter.Name : null;
			}
		}

		public string Operation {
			// Update takes precedence over uninstall, and when neither flag is set the label is
			// install.
			get { return data.IsUpdate ? "Aktualizace agenta" : (data.IsUninstall ? "Odinstalace" : "Instalace"); }
		}

		public int AttemptsCount {
			get { return data.AttemptsCount; }
		}

		public DateTime Created {
			get { return data.Created; }
		}

		public InstallGridRow(InstallationRequest data) {
			this.data = data;
		}
	}
}
