/*
 * Forwards audit result files to the server's audit factory and records the connection state in
 * ServiceRuntime.IsConnected. IsConnected becomes true after a call returns, and false on socket,
 * authentication or remoting errors, or on an IOException that wraps a socket error. The exception
 * is rethrown in each of those cases.
 */
using ZalleTor.App.Core.Server;


namespace ZalleTor.App.Core.IAudit
{
    public class IAuditProvider
    {
        /// <summary>
        /// Created eagerly when the class is first used.
        /// </summary>
        private static IAuditProvider singleton = new IAuditProvider();

        public static IAuditProvider GetInstance()
        {
            return singleton;
        }

        private static ServerAPI.IAudit.IIAuditFactory factory
        {
            // Fetches the remote factory through FactoriesProvider on every access.
            get { return FactoriesProvider.GetIAuditFactory(); }
        }

        internal static bool SaveResult(string filename, byte[] data, out string errorMessage)
        {
            try
            {
                bool returnValue = factory.SaveResult(filename, data, out errorMessage);
                // Set only after the remote call returns without throwing.
                Runtime.ServiceRuntime.IsConnected = true;
                return returnValue;
            }
            catch (System.Net.Sockets.SocketException)
            {
                Runtime.ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.IO.IOException ex)
            {
                // Any other IOException leaves IsConnected unchanged but is still rethrown.
                if (ex.InnerException is System.Net.Sockets.SocketException)
                {
                    Runtime.ServiceRuntime.IsConnected = false;
                }
                throw;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                Runtime.ServiceRuntime.IsConnected = false;
                throw;
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                Runtime.ServiceRuntime.IsConnected = false;
                throw;
            }
        }
    }
}
