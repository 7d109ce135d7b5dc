namespace ZalleTor.App.Client.Runtime
{
	/// <summary>
	/// Only DisconnectedFromService blocks actions in the client; the other two states both allow
	/// calls to the service.
	/// </summary>
	public enum ConnectionStateEnum
	{
		/// <summary>
		/// Agent GUI a služba agenta jsou odpojeny.
		/// </summary>
		DisconnectedFromService,

		/// <summary>
		/// Služba agenta je odpojena od serveru.
		/// </summary>
		ServiceDisconnectedFromServer,

		/// <summary>
		/// Agent je připojen k serveru.
		/// </summary>
		Connected
	}
}
