using System;
using System.ServiceModel;

namespace ZalleTor.U7.UpdateAPI
{
	/// <summary>
	/// Kontrakt služby pro aktualizaci U7 klienta (WCF i remoting U7ClientUpdateFactory.rem).
	/// </summary>
	[ServiceContract]
	public interface IU7ClientUpdater
	{
		[OperationContract]
		bool Ping();

		/// <summary>
		/// Aktualizuje U7 klienta z balíčku updatePackageId; při chybě vrací false a popis v message.
		/// </summary>
		[OperationContract]
		bool TryUpdateClient(Guid updatePackageId, string clientExePath, out string message);
	}
}
