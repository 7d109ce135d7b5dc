using System;

namespace ZalleTor.App.Base.Package {

	/// <summary>
	/// Enum určuje typy závislosti mezi balíčky.
	/// </summary>
	public enum DependencyTypeEnum {

		/// <summary>
		/// Balíček vyžaduje určitou verzi jiného balíčku.
		/// </summary>
		Requires,

		/// <summary>
		/// Balíček může být nainstalován pouze v situaci, kdy budou nainstalovány vybrané balíčky.
		/// </summary>
		Replace,

		/// <summary>
		/// Závislost určuje pro instalaci balíčku, aby požadovaný balíček byl nainstalován před ním (a v stejné verzi).
		/// </summary>
		MustBeAfter
	}
}
