/*
 * Process-wide singleton that forwards agent login, logout and ping calls to the registration
 * factory from FactoriesProvider. Login returns the server's Guid together with a security token
 * through the out parameter. Logout and Ping send the token held by ServiceRuntime.Instance rather
 * than taking one as an argument.
 */
using System;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Registration;
using ZalleTor.App.Core.Server;
using ServerAPI = ZalleTor.App.ServerAPI;

namespace ZalleTor.App.Core.Registration
{
    /// <summary>
    /// Třída ovlivňující akce registrace apod.
    /// </summary>
    internal class RegistrationProvider
    {
        private static RegistrationProvider singleton = new RegistrationProvider();

        public static RegistrationProvider GetInstance()
        {
            return singleton;
        }

        private ServerAPI.Registration.IRegistrationFactory factory
        {
            // Not cached: every access asks FactoriesProvider for the factory again.
            get { return FactoriesProvider.GetRegistrationFactory(); }
        }

        /// <summary>
        /// Provede login agenta.
        /// </summary>
        internal Guid Login(RegistrationRequest request, out Guid securityToken)
        {
            return factory.Login(request, out securityToken);
        }

        internal void Logout()
        {
            factory.Logout(Runtime.ServiceRuntime.Instance.SecurityToken);
        }

        internal void Ping()
        {
            factory.Ping(Runtime.ServiceRuntime.Instance.SecurityToken);
        }
    }
}
