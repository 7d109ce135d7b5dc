/*
 * Wraps the server's file factory for downloads and directory checks, and records connectivity in
 * ServiceRuntime.IsConnected after every call. A successful call sets it true. A SocketException,
 * an IOException wrapping one, an AuthenticationException or a RemotingException sets it false.
 * StartDownload returns the session id that Download, CommitBlock and StopDownload take.
 * StartDownload, Download and CheckDirectories rethrow every caught failure, while CommitBlock and
 * StopDownload swallow socket failures. Other exceptions pass through and leave IsConnected as it
 * was.
 */
using System;
using System.Collections.Generic;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.ServerAPI.Registration;
using ZalleTor.App.Base;
using ZalleTor.App.Core.Server;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.ServerAPI.Files;

namespace ZalleTor.App.Core.Files
{
    class FilesProvider
    {
        /// <summary>
        /// Created when the type is initialised, and GetInstance always returns this one object.
        /// </summary>
        static FilesProvider singleton = new FilesProvider();
        /// <summary>
        /// Evaluated on each access, so every call uses whatever factory FactoriesProvider returns
        /// at that moment.
        /// </summary>
        static IFilesFactory factory { get { return FactoriesProvider.GetFilesFactory(); } }

        public static FilesProvider GetInstance()
        {
            return singleton;
        }

        internal System.Guid StartDownload(string filePath, ref long fileSize, ref DateTime lastWriteTime)
        {
            // StartDownload passes the runtime's security token with the path.
            try
            {
                // The factory fills both ref arguments with the server file's size and date.
                var downloadSessionId = factory.StartDownload(ServiceRuntime.Instance.SecurityToken, filePath, ref fileSize, ref lastWriteTime);
                ServiceRuntime.IsConnected = true;
                return downloadSessionId;
            }
            catch (System.Net.Sockets.SocketException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.IO.IOException ex)
            {
                // Only an IOException caused by a socket marks the connection as down. An
                // IOException with no inner exception still propagates, but IsConnected keeps its
                // previous value.
                if (ex.InnerException is System.Net.Sockets.SocketException)
                    ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }

        internal FileDownloadStateEnum Download(Guid downloadSessionId, long blockPosition, int maxBlockSize, out byte[] fileData)
        {
            try
            {
                // fileData is assigned by the factory, and a thrown exception reaches the caller
                // instead.
                var result = factory.Download(downloadSessionId, blockPosition, maxBlockSize, out fileData);
                ServiceRuntime.IsConnected = true;
                return result;
            }
            catch (System.Net.Sockets.SocketException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.IO.IOException ex)
            {
                if (ex.InnerException is System.Net.Sockets.SocketException)
                    ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }

        internal void CommitBlock(Guid downloadSessionId)
        {
            try
            {
                factory.CommitBlock(downloadSessionId);
                ServiceRuntime.IsConnected = true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Unlike StartDownload and Download, a socket failure here is not rethrown. The
                // method returns normally and IsConnected is false.
                ServiceRuntime.IsConnected = false;
            }
            catch (System.IO.IOException ex)
            {
                // A socket-caused IOException is swallowed like a SocketException, and any other
                // IOException is rethrown.
                if (ex.InnerException is System.Net.Sockets.SocketException)
                    ServiceRuntime.IsConnected = false;
                else
                    throw;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }

        internal void StopDownload(Guid downloadSessionId)
        {
            try
            {
                factory.StopDownload(downloadSessionId);
                ServiceRuntime.IsConnected = true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // This has the same handling as CommitBlock: socket failures end quietly with
                // IsConnected false.
                ServiceRuntime.IsConnected = false;
            }
            catch (System.IO.IOException ex)
            {
                if (ex.InnerException is System.Net.Sockets.SocketException)
                    ServiceRuntime.IsConnected = false;
                else
                    throw;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }

        internal bool CheckDirectories(Dictionary<string, DateTime> directoryLastWriteTimes)
        {
            try
            {
                // The token is sent with the dictionary of directory write times, and the
                // factory's bool is returned unchanged.
                var result = factory.CheckDirectories(ServiceRuntime.Instance.SecurityToken, directoryLastWriteTimes);
                ServiceRuntime.IsConnected = true;
                return result;
            }
            catch (System.Net.Sockets.SocketException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.IO.IOException ex)
            {
                if (ex.InnerException is System.Net.Sockets.SocketException)
                    ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
        }
    }
}
