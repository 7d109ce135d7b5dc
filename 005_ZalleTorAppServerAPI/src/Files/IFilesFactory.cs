/*
 * Declares a token-guarded contract for downloading a file in blocks: StartDownload yields a
 * session Guid that Download, CommitBlock and StopDownload take, and CheckDirectories takes
 * directory write times keyed by string.
 */
using System;
using System.Collections.Generic;

namespace ZalleTor.App.ServerAPI.Files {
    public interface IFilesFactory {
        System.Guid StartDownload(Guid securityToken, string filePath, ref long fileSize, ref DateTime lastWriteTime);
        FileDownloadStateEnum Download(System.Guid downloadSessionId, long blockPosition, int maxBlockSize, out byte[] fileData);
        void CommitBlock(System.Guid downloadSessionId);
        void StopDownload(System.Guid downloadSessionId);
        bool CheckDirectories(Guid securityToken,Dictionary<string,DateTime> directoryLastWriteTimes );
    }
}
