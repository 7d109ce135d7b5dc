using System;

namespace ZalleTor.App.Base.Package
{
	/// <summary>
	/// Enum slouží jako identifikátru typu souboru, který je uložen u balíčku.
	/// </summary>
	public enum PackageFileTypeEnum {

		/// <summary>
		/// Enum reprezentuje ikonu balíčku.
		/// </summary>
		Icon,

		/// <summary>
		/// Enum reprezentuje kontrolní skript.
		/// </summary>
		ControlScript
		
	}
}
