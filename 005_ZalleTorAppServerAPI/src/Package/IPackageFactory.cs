/*
 * Declares the remote package contract: query calls return a Guid whose result is fetched later
 * through a GetQueryResponse overload, alongside calls that save, disable, delete and find
 * packages, load package files and record installation results.
 */
using System;
using System.Collections.Generic;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Package.Installations;

namespace ZalleTor.App.ServerAPI.Package {
    public interface IPackageFactory {
        System.Guid QueryPackages(System.Guid securityToken, PackageQuery query);
        bool GetQueryResponse(System.Guid queryId, out PackageResponse response);
        System.Guid QueryPackage(Guid packageId, Guid securityToken, DateTime computeTime);
        System.Guid QueryPackage(Guid packageId, Guid securityToken);
        /// <summary>
        /// Differs from the overload above only by its out type, so the type of the caller's
        /// variable picks which response is read.
        /// </summary>
        bool GetQueryResponse(System.Guid queryId, out ActualPackageState packageState);
        void SaveInstallResult(Guid securityToken, InstallationResult result);
        byte[] LoadPackageFile(Guid securityToken, System.Guid packageId, PackageFileTypeEnum type);
        bool SavePackage(PackageExt package);
        void DisablePackages(List<System.Guid> ids);
        void DeletePackages(List<System.Guid> ids);
        Base.Package.Package FindPackage(Guid packageId);
        bool TryGetInstallStructure(Guid packageId, out InstallStructure installStructure);
    }
}
