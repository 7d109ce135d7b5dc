using System;

using ZalleTor.App.Base.Remoting;
using ZalleTor.App.ServerAPI.Remoting;

using ZalleTor.App.ServerAPI.Files;
using ZalleTor.App.ServerAPI.Package;
using ZalleTor.App.ServerAPI.Registration;
using ZalleTor.App.ServerAPI.Runtime;
using ZalleTor.App.ServerAPI.Update;
using ZalleTor.App.ServerAPI.IAudit;

namespace ZalleTor.App.Core.Server
{
    /// <summary>
    /// Třída pro získání objektů vzdálených služeb.
    /// </summary>
    static class FactoriesProvider
    {
        /// <summary>
        /// Every getter resolves the service again through the "ClientToServer" connection on each
        /// call; nothing is cached here.
        /// </summary>
        private static Object getRemoteObject(ServerServicesEnum service)
        {
            return RemotingConnections.GetRemoteObject("ClientToServer", service, ServerFactoryCreator.GetInstance());
        }

        /// <summary>
        /// Získá factory pro práci se soubory.
        /// </summary>
        /// <returns>Factory pro práci se soubory.</returns>
        internal static IFilesFactory GetFilesFactory()
        {
            return (IFilesFactory)getRemoteObject(ServerServicesEnum.FilesFactory);
        }

        /// <summary>
        /// Získá factory pro práci s balíčky.
        /// </summary>
        /// <returns>Factory pro práci s balíčky.</returns>
        internal static IPackageFactory GetPackageFactory()
        {
            return (IPackageFactory)getRemoteObject(ServerServicesEnum.PackageFactory);
        }

	    /// <summary>
	    /// Získá factory pro práci s registrací stanice.
	    /// </summary>
	    /// <returns>Factory pro práci s registrací stanice.</returns>
	    internal static IRegistrationFactory GetRegistrationFactory()
	    {
            return (IRegistrationFactory)getRemoteObject(ServerServicesEnum.RegistrationFactory);
	    }

        /// <summary>
        /// Získá factory pro práci s běhovým prostředím.
        /// </summary>
        /// <returns>Factory pro práci s běhovým prostředím.</returns>
        internal static IRuntimeFactory GetRuntimeFactory()
        {
            return (IRuntimeFactory)getRemoteObject(ServerServicesEnum.RuntimeFactory);
        }

        /// <summary>
        /// Získá factory pro práci s aktualizacemi.
        /// </summary>
        /// <returns>Factory pro práci s aktualizacemi.</returns>
        internal static IUpdateFactory GetUpdateFactory()
        {
            return (IUpdateFactory)getRemoteObject(ServerServicesEnum.UpdateFactory);
        }

        /// <summary>
        /// Returns the factory for the IAudit service, the same way as the other getters.
        /// </summary>
        internal static IIAuditFactory GetIAuditFactory()
        {
            return (IIAuditFactory)getRemoteObject(ServerServicesEnum.IAuditFactory);
        }
    }
}
