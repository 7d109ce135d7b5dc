/*
 * Supplies the AbstractFactoryCreator base with the relative location name and contract type of
 * each agent service. ServiceFactory is the only value handled, and any other value throws
 * ArgumentException naming it.
 */
using System;

using ZalleTor.App.Base.Remoting;

namespace ZalleTor.App.CoreAPI.Remoting
{
    public class AgentFactoryCreator : AbstractFactoryCreator<AgentServicesEnum>
    {

        /// <summary>
        /// Each call returns a new instance; because the constructor is private, this method is the
        /// only way to create one.
        /// </summary>
        public static AgentFactoryCreator GetInstance() {
            return new AgentFactoryCreator();
        }

        private AgentFactoryCreator() {
        }

        /// <summary>
        /// Vrací relativní lokaci dané služby agenta.
        /// </summary>
        protected override string getRemoteObjectRelativeLocation(AgentServicesEnum service)
        {
            switch (service) {
                case AgentServicesEnum.ServiceFactory: return "ServiceFactory.rem";
                default: throw new ArgumentException(service.ToString());
            }
        }
        protected override Type getRemoteObjectType(AgentServicesEnum service) {
            switch (service) {
                case AgentServicesEnum.ServiceFactory: return typeof(IServiceFactory);
                default: throw new ArgumentException(service.ToString());
            }
        }
    }
}
