namespace ZalleTor.App.Client
{
	/// <summary>
	/// Enumerator obsahující jména odeslaných menu commandů.
	/// </summary>
	public enum MenuCommandEnum
	{
		/// <summary>
		/// Commands sent from the menu; some values may be stored or compared by name.
		/// </summary>
		About,
		ConnectOrDisconnect,
		Exit,
		ShowWindow,
		ShowLog,
		ShowCoreQueue,
		RestartService,
		RefreshAll,
		RemoteAdmin,
        Foo,
		AgentRestart
	}
}
