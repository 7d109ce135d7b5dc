/*
 * Remote endpoint for client updates. It can be served by .NET Remoting as a MarshalByRefObject
 * and by WCF with one instance per call. Ping always returns true, and each update call delegates
 * to a new ClientUpdater.
 */
using System;
using System.Runtime.Remoting;
using ZalleTor.U7.UpdateAPI;

namespace ZalleTor.App.Core.USevenUpdate
{
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.PerCall)]
    public class ClientUpdateFactory : MarshalByRefObject, IU7ClientUpdater
    {
        public bool Ping()
        {
            return true;
        }

        public bool TryUpdateClient(Guid updatePackageId, string clientExePath, out string message)
        {
            ClientUpdater updater = new ClientUpdater();
            return updater.TryUpdateClient(updatePackageId, clientExePath, out message);
        }
    }
}
