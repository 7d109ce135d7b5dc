using System;

namespace ZalleTor.App.Base.Evidence {

	/// <summary>
	/// Enum, který určuje, jaký typ operace byl zavolán.
	/// </summary>
	[Serializable]
	public enum InstallRecordOperationEnum {

		/// <summary>
		/// Unknown is first, so a default or uninitialized value reads as Unknown.
		/// </summary>
		Unknown,

		InstallAutomatic,

		InstallTimed,

		InstallDemand,

		UninstallAutomatic,

		UninstallDemand,

		ReinstallAutomatic,

		ReinstallDemand

	}
}
