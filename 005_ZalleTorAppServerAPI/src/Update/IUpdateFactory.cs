/*
 * Declares the update contract: server version, a package query whose response is fetched later,
 * block download calls reusing FileDownloadStateEnum, and Guids for the agent and server packages.
 */
using System;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Files;
using ZalleTor.App.ServerAPI.Files;

namespace ZalleTor.App.ServerAPI.Update {
    public interface IUpdateFactory {
        string GetServerVersion();
        Guid QueryPackage(Guid packageId);
        bool GetQueryResponse(Guid queryId, out ActualPackageState packageState);

        /// <summary>
        /// Mirrors the download sequence of IFilesFactory but takes no security token.
        /// </summary>
        Guid StartDownload(string filePath, ref long fileSize, ref DateTime lastWriteTime);
        FileDownloadStateEnum Download(Guid downloadSessionId, long blockPosition, int maxBlockSize, out byte[] fileData);
        void CommitBlock(Guid downloadSessionId);
        void StopDownload(Guid downloadSessionId);

        Guid GetAgentPackageId();
        Guid GetServerPackageId();
    }
}
