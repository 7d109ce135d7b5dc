/*
 * Wraps the server's update factory for version checks, package queries, package ids and file
 * downloads. Every call takes the factory fresh from FactoriesProvider and then updates
 * ServiceRuntime.IsConnected. A successful call sets it true. A SocketException, an IOException
 * caused by a socket, an AuthenticationException or a RemotingException sets it false. All caught
 * exceptions are rethrown, so callers see every failure. An IOException with another cause, or an
 * exception type not caught here, leaves IsConnected unchanged. A single shared instance comes
 * from GetInstance.
 */
using System;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.ServerAPI.Registration;
using ZalleTor.App.Base;
using ZalleTor.App.ServerAPI.Update;
using ZalleTor.App.Base.Package;
using ZalleTor.App.ServerAPI.Files;
using ZalleTor.App.Core.Server;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Update
{
    public class UpdateProvider
    {
        /// <summary>
        /// Built at type initialisation and returned by every GetInstance call.
        /// </summary>
        static UpdateProvider singleton = new UpdateProvider();
        /// <summary>
        /// A property rather than a field, so a factory replaced in FactoriesProvider is picked up
        /// on the next call.
        /// </summary>
        static IUpdateFactory factory { get { return FactoriesProvider.GetUpdateFactory(); } }

        public static UpdateProvider GetInstance()
        {
            return singleton;
        }

        public string GetServerVersion()
        {
            try
            {
                // The string is returned unchanged, with no parsing here.
                var serverVersion = factory.GetServerVersion();
                ServiceRuntime.IsConnected = true;
                return serverVersion;
            }
            catch (System.Net.Sockets.SocketException)
            {
                ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.IO.IOException ex)
            {
                // An IOException whose InnerException is a SocketException sets IsConnected false.
                // An IOException with a null inner exception is rethrown and IsConnected is not
                // touched.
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

        public Guid QueryPackage(Guid packageId)
        {
            try
            {
                // The returned query id is the value GetQueryResponse takes afterwards.
                var queryId = factory.QueryPackage(packageId);
                ServiceRuntime.IsConnected = true;
                return queryId;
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

        public bool GetQueryResponse(Guid queryId, out ActualPackageState packageState)
        {
            try
            {
                // The factory assigns packageState. If it throws instead, every catch rethrows, so
                // the caller never reads the out value.
                var hasResponse = factory.GetQueryResponse(queryId, out packageState);
                ServiceRuntime.IsConnected = true;
                return hasResponse;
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

        public Guid StartDownload(string filePath, ref long fileSize, ref DateTime lastWriteTime)
        {
            try
            {
                // Unlike FilesProvider.StartDownload, no security token is passed. The factory
                // fills fileSize and lastWriteTime through ref.
                var downloadSessionId = factory.StartDownload(filePath, ref fileSize, ref lastWriteTime);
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

        public FileDownloadStateEnum Download(Guid downloadSessionId, long blockPosition, int maxBlockSize, out byte[] fileData)
        {
            try
            {
                // blockPosition and maxBlockSize pass through unchanged, and fileData comes back
                // from the factory through out.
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

        public void CommitBlock(Guid downloadSessionId)
        {
            try
            {
                // Unlike FilesProvider.CommitBlock, a socket failure here is rethrown after
                // IsConnected is set false.
                factory.CommitBlock(downloadSessionId);
                ServiceRuntime.IsConnected = true;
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

        public void StopDownload(Guid downloadSessionId)
        {
            try
            {
                // This also rethrows on a socket failure, so the caller must handle it even when
                // only ending a session.
                factory.StopDownload(downloadSessionId);
                ServiceRuntime.IsConnected = true;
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

        public Guid GetAgentPackageId()
        {
            try
            {
                // The factory's id is returned as it is, with no check for an empty Guid.
                var result = factory.GetAgentPackageId();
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

        public Guid GetServerPackageId()
        {
            try
            {
                // This has the same handling as GetAgentPackageId, but the id comes from the
                // factory's GetServerPackageId.
                var result = factory.GetServerPackageId();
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
