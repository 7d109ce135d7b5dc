/*
 * Gives the client its remote service objects: each public accessor requests one from the shared
 * remoting connections under the "ClientToServer" name and casts it to the expected interface.
 */
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Remoting;

namespace ZalleTor.App.Client.Service
{
    internal static class FactoriesProvider
    {
        /// <summary>
        /// 获取服务对象，按照维承不同的服务
        /// </summary>
        /// <param name="service">服务名</param>
        /// <returns>服务对象</returns>
        private static object getRemoteObject(AgentServicesEnum service)
        {
            return Base.Remoting.RemotingConnections.GetRemoteObject("ClientToServer", service, AgentFactoryCreator.GetInstance());
        }
        #region Interfaces
        /// <summary>
        /// 获取服务工厂
        /// </summary>
        /// <returns>服务工厂对象</returns>
        public static IServiceFactory GetServiceFactory()
        {
            // A non-null result that doesn't implement IServiceFactory makes this cast throw
            // InvalidCastException.
            return (IServiceFactory)
                getRemoteObject(AgentServicesEnum.ServiceFactory);
        }
        #endregion
    }
}
