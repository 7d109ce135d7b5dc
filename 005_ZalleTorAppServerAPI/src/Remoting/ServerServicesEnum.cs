/*
 * Lists the remote services, one for each interface that ServerFactoryCreator resolves.
 */
namespace ZalleTor.App.ServerAPI.Remoting {
    public enum ServerServicesEnum {
        FilesFactory,
        PackageFactory,
        RegistrationFactory,
        RuntimeFactory,
        UpdateFactory,
        IAuditFactory
    }
}
