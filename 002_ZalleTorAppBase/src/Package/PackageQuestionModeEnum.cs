namespace ZalleTor.App.Base.Package {
	/// <summary>
	/// Určuje typ otázky 
	/// </summary>
	public enum PackageQuestionModeEnum {

		/// <summary>
		/// Balíček nemá otázku.
		/// </summary>
		None,

		/// <summary>
		/// Balíček má otázku typu informace.
		/// </summary>
		Information,

		/// <summary>
		/// Balíček má otázku typu warning.
		/// </summary>
		Warning,

		/// <summary>
		/// Balíček má otázku typu QuestionYesNo.
		/// </summary>
		QuestionYesNo
		
	}
}
