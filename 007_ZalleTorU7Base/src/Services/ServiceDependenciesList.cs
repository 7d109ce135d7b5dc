/*
 * Builds a tree of Windows services rooted at one service, where each child is a service that
 * directly depends on its parent, and records each node's status and depth. Analyze creates the
 * root at level 0 and recurses. AllNotStopped flattens the tree, and ListToStop and ListToStart
 * sort that flat list by level and then name, giving a stopping order from the deepest dependents
 * up and a starting order from the root down. Each status is read once, when the tree is built.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;

namespace ZalleTor.U7.Base.Services
{
    /// <summary>
    /// Dependencies of the service.
    /// </summary>
    public class ServiceDependenciesList : IComparable<ServiceDependenciesList>
    {
        private List<ServiceDependenciesList> dependentServices = new List<ServiceDependenciesList>();
        /// <summary>
        /// List of dependent services.
        /// </summary>
        public List<ServiceDependenciesList> DependentServices
        {
            get { return dependentServices; }
        }

        private string serviceName;
        /// <summary>
        /// Name of the service.
        /// </summary>
        public string ServiceName
        {
            get { return serviceName; }
        }

        private ServiceControllerStatus state;
        /// <summary>
        /// Status of the service.
        /// </summary>
        public ServiceControllerStatus State
        {
            get { return state; }
        }

        private int level;
        /// <summary>
        /// Level af the dependency. Level is increased by one for every dependant's level.
        /// </summary>
        public int Level
        {
            get { return level; }
        }

        public ServiceDependenciesList(string serviceName, ServiceControllerStatus state, int level)
        {
            this.serviceName = serviceName;
            this.state = state;
            this.level = level;
        }

        public static ServiceDependenciesList Analyze(string serviceName)
        {
            try
            {
                // Any failure while building, such as a name with no installed service, makes
                // Analyze return null rather than throw.
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    ServiceDependenciesList sdl = new ServiceDependenciesList(sc.ServiceName, sc.Status, 0);
                    sdl.doAnalyzeChildServices();
                    return sdl;
                }
            }
            catch
            {
                return null;
            }
        }

        private void doAnalyzeChildServices()
        {
            using (ServiceController parent = new ServiceController(serviceName))
            {
                ServiceDependenciesList child;
                bool hasDependency;
                // go thru every service, that is dependant on this
                foreach (ServiceController sc in parent.DependentServices)
                {
                    hasDependency = false;
                    // Keeps only services that list this one among the services they depend on, so
                    // every child is a direct dependent and sits one level below the service it
                    // needs.
                    foreach (ServiceController dsc in sc.ServicesDependedOn)
                    {
                        if (dsc.ServiceName == serviceName)
                        {
                            hasDependency = true;
                            break;
                        }
                    }
                    if (hasDependency)
                    {
                        child = new ServiceDependenciesList(sc.ServiceName, sc.Status, level + 1);
                        child.doAnalyzeChildServices();
                        dependentServices.Add(child);
                    }
                }
            }
        }

        /// <summary>
        /// List of all not stopped services in dependecies
        /// </summary>
        public List<ServiceDependenciesList> AllNotStopped
        {
            get
            {
                List<ServiceDependenciesList> list = new List<ServiceDependenciesList>();
                // Stopped and StopPending nodes are left out, but their dependents are still
                // visited; the list is in pre-order, each parent before its children.
                if (State != ServiceControllerStatus.Stopped && State != ServiceControllerStatus.StopPending)
                {
                    list.Add(this);
                }
                foreach (ServiceDependenciesList child in dependentServices)
                {
                    list.AddRange(child.AllNotStopped);
                }

                return list;
            }
        }

        /// <summary>
        /// List of all services to stop, in right order
        /// </summary>
        public List<string> ListToStop
        {
            get
            {
                List<ServiceDependenciesList> list = AllNotStopped;
                // Sort orders by level, then name, and Reverse puts the deepest level first, so
                // dependents stop before the services they need. For root A at level 0, B at 1 and
                // C at 2, the result is C, B, A.
                list.Sort();
                list.Reverse();
                List<string> res = new List<string>();
                foreach (ServiceDependenciesList item in list)
                {
                    res.Add(item.serviceName);
                }
                return res;
            }
        }

        /// <summary>
        /// List of all services to start, in right order
        /// </summary>
        public List<string> ListToStart
        {
            get
            {
                List<ServiceDependenciesList> list = AllNotStopped;
                // Ascending order starts the root first and each later level after the one it
                // depends on: A, B, C for the same tree. Only services that were not stopped when
                // the tree was built are listed.
                list.Sort();
                List<string> res = new List<string>();
                foreach (ServiceDependenciesList item in list)
                {
                    res.Add(item.serviceName);
                }
                return res;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Each level indents by two spaces before the arrow: a level 2 child prints four
            // spaces, then ->, then name [Running] on its own line, and its children follow
            // recursively.
            if (level > 0)
            {
                for (int j = 0; j < level; j++)
                {
                    sb.Append("  ");
                }
                sb.Append("-> ");
            }
            sb.Append(serviceName).Append(" [").Append(state.ToString()).AppendLine("]");
            foreach (ServiceDependenciesList child in dependentServices)
            {
                sb.Append(child.ToString());
            }

            return sb.ToString();
        }

        #region IComparable<ServiceDependenciesList> Members

        /// <summary>
        /// A tie in level falls back to the name, compared with the culture-sensitive
        /// String.CompareTo; a null other throws.
        /// </summary>
        public int CompareTo(ServiceDependenciesList other)
        {
            if (level != other.level)
            {
                return level.CompareTo(other.level);
            }

            return serviceName.CompareTo(other.serviceName);
        }

        #endregion
    }
}
