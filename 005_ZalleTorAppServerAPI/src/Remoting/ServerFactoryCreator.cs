/*
 * Maps each ServerServicesEnum value to the relative location and interface type of its remote
 * service, supplying the two hooks that the shared factory-creator base class needs.
 */
using System;
using ZalleTor.App.Base.Remoting;

namespace ZalleTor.App.ServerAPI.Remoting {
    public class ServerFactoryCreator : AbstractFactoryCreator<ServerServicesEnum> {
        /// <summary>
        /// Returns a fresh instance on every call; nothing is cached.
        /// </summary>
        public static ServerFactoryCreator GetInstance() {
            return new ServerFactoryCreator();
        }
        /// <summary>
        /// Private, so instances come only from GetInstance.
        /// </summary>
        private ServerFactoryCreator() : base() { }

        protected override string getRemoteObjectRelativeLocation(ServerServicesEnum service) {
            return GetRemoteServiceRelativeLocation(service);
        }

        /// <summary>
        /// Public and static so a location can be read without a creator; the override above just
        /// forwards here. An unlisted value, such as one cast from an out-of-range int, throws
        /// ArgumentException carrying that value's text.
        /// </summary>
        public static string GetRemoteServiceRelativeLocation(ServerServicesEnum service) {
            switch (service) {
                case ServerServicesEnum.FilesFactory: return "App_FilesFactory.rem";
                case ServerServicesEnum.PackageFactory: return "App_PackageFactory.rem";
                case ServerServicesEnum.RegistrationFactory: return "App_RegistrationFactory.rem";
                case ServerServicesEnum.RuntimeFactory: return "App_RuntimeFactory.rem";
                case ServerServicesEnum.UpdateFactory: return "App_UpdateFactory.rem";
                case ServerServicesEnum.IAuditFactory: return "App_IAuditFactory.rem";
                default: throw new ArgumentException(service.ToString());
            }
        }

        /// <summary>
        /// Must keep the same cases as the location switch above, so that each service resolves
        /// both a location and an interface.
        /// </summary>
        protected override Type getRemoteObjectType(ServerServicesEnum service) {
            switch (service) {
                case ServerServicesEnum.FilesFactory: return typeof(Files.IFilesFactory);
                case ServerServicesEnum.PackageFactory: return typeof(Package.IPackageFactory);
                case ServerServicesEnum.RegistrationFactory: return typeof(Registration.IRegistrationFactory);
                case ServerServicesEnum.RuntimeFactory: return typeof(Runtime.IRuntimeFactory);
                case ServerServicesEnum.UpdateFactory: return typeof(Update.IUpdateFactory);
                case ServerServicesEnum.IAuditFactory: return typeof(IAudit.IIAuditFactory);
                default: throw new ArgumentException(service.ToString());
            }
        }

    }
}
