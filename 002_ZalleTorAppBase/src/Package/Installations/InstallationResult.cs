using System;
using System.Collections.Generic;
using ZalleTor.App.Base.Evidence;
using ZalleTor.App.Base.Package.Query;

namespace ZalleTor.App.Base.Package.Installations {
	/// <summary>
	/// Třída, která je vrácena po nainstalování balíčku.
	/// </summary>
	[Serializable]
	public class InstallationResult {

		/// <summary>
		/// Unikátní id instalace.
		/// </summary>
		private Guid installResultId;

		/// <summary>
		/// Indikace, zda je balíček uninstalován.
		/// </summary>
		private bool isUninstall;

		/// <summary>
		/// Datum a čas, kdy proces proběhl.
		/// </summary>
		private DateTime time = DateTime.MinValue;

		/// <summary>
		/// Kód chybu.
		/// </summary>
		private int exitCode;

		/// <summary>
		/// Popis chyby.
		/// </summary>
		private string errorDescription;

		/// <summary>
		/// Id balíčku
		/// </summary>
		private Guid packageId;

		/// <summary>
		/// Id uživatele, podle kterého je prostředí inicializováno.
		/// </summary>
		private UserInfo user;

		/// <summary>
		/// Zaznamenaný typ instalace.
		/// </summary>
		private InstallRecordOperationEnum operationType;

		/// <summary>
		/// Seznam exit kódů, které je třeba považovat za úspěšné dokončení.
		/// </summary>
		/// <remarks>
		/// Použito u native balíčků.
		/// </remarks>
		private HashSet<int> requiredExitcodes;

		public Guid InstallResultId {
			get { return installResultId; }
		}

		public bool IsUninstall {
			get { return isUninstall; }
		}

		public DateTime Time {
			get { return time; }
		}

		public string ErrorDescription {
			get { return errorDescription; }
		}

		/// <summary>
		/// Setting ExitCode also stamps Time with the current local time, so assigning a code
		/// records when the process ended.
		/// </summary>
		public int ExitCode {
			get { return exitCode; }
			set {
				exitCode = value;
				time = DateTime.Now;
			}
		}

		public Guid PackageId {
			get { return packageId; }
		}

		public UserInfo User {
			get { return user; }
			set { user = value; }
		}

		public InstallRecordOperationEnum OperationType {
			get { return operationType; }
		}

		public HashSet<int> RequiredExitcodes {
			get { return requiredExitcodes; }
			set { requiredExitcodes = value; }
		}

		/// <summary>
		/// With a required set, success means the exit code is in that set, so zero counts only if
		/// the set holds it. Without a set, only zero counts. A fresh result holds EmptyResult
		/// (-99999), so it is not completed.
		/// </summary>
		public bool Completed {
			get {
				return requiredExitcodes != null ?
					RequiredExitcodes.Contains(exitCode) :
					exitCode == CommonConstants.PROCESS_RIGHT_EXITCODE;
			}
		}

		/// <summary>
		/// Each result gets a new id. The exit code stays at EmptyResult until ExitCode,
		/// SetIsComlete or SetError changes it.
		/// </summary>
		public InstallationResult(Guid packageId, UserInfo user, bool isUninstall, InstallRecordOperationEnum operationType) {
			installResultId = Guid.NewGuid();
			exitCode = (int)InstallExitCodeEnum.EmptyResult;
			this.isUninstall = isUninstall;
			this.packageId = packageId;
			this.user = user;
			this.operationType = operationType;
		}

		/// <summary>
		/// Zero is added to a non-null required set first. Otherwise Completed would stay false
		/// after this call for a set that lacks zero.
		/// </summary>
		public void SetIsComlete() {
			if (requiredExitcodes != null && !requiredExitcodes.Contains(CommonConstants.PROCESS_RIGHT_EXITCODE))
				requiredExitcodes.Add(CommonConstants.PROCESS_RIGHT_EXITCODE);

			exitCode = CommonConstants.PROCESS_RIGHT_EXITCODE;
			time = DateTime.Now;
		}

		/// <summary>
		/// The enum value is stored as its int, so ExitCode returns a negative code such as -10005.
		/// </summary>
		public void SetError(string errorDescription, InstallExitCodeEnum exitCode) {
			this.exitCode = (int)exitCode;
			this.errorDescription = errorDescription;
			time = DateTime.Now;
		}
	}
}
