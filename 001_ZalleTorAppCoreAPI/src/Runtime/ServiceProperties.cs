/*
 * Serializable pair that says whether the host was started as a service and under which service
 * name.
 */
using System;
using System.Text;

namespace ZalleTor.App.CoreAPI.Runtime {
    [Serializable]
    public class ServiceProperties {
        private bool startedAsService;
        private string serviceName;

        public bool StartedAsService {
            get { return startedAsService; }
            set { startedAsService = value; }
        }
        public string ServiceName {
            get { return serviceName; }
            set { serviceName = value; }
        }

        /// <summary>
        /// Produces, for example, Properties [ service = X, startAsService = True]. A null service
        /// name appends nothing.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("Properties [ service = ").Append(serviceName).Append(", startAsService = ").Append(startedAsService).Append("]");
            return builder.ToString();
        }
    }
}
