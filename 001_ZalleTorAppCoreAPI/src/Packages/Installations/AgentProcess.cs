/*
 * Describes one process the agent is to run for a package: its id, owning package, command line,
 * working directory, timeout in seconds and whether it runs hidden. All values are fixed at
 * construction, since there are only getters. AbstractProcessStarter.startProcess reads them, and
 * the service contract refers back to a process by its Id.
 */
using System;

namespace ZalleTor.App.CoreAPI.Packages.Installations
{
    [Serializable]
    public class AgentProcess
    {
        private Guid id;
        private Guid packageId;
        private string command;
        private int timeout;
        private bool hidden;
        private string workingDirectory;

        /// <summary>
        /// ID procesu.
        /// </summary>
        public Guid Id
        {
            get { return id; }
        }
        public Guid PackageId
        {
            get { return packageId; }
        }
        /// <summary>
        /// Příkaz pro spuštění procesu.
        /// </summary>
        public string Command
        {
            get { return command; }
        }
        public int Timeout
        {
            get { return timeout; }
        }
        public bool Hidden
        {
            get { return hidden; }
        }
        public string WorkingDirectory
        {
            get { return workingDirectory; }
        }

        /// <summary>
        /// The parameter order differs from the field order: timeout comes before command, and
        /// workingDirectory follows it. Positional callers must follow this signature, or strings
        /// such as the command and the directory can be swapped silently.
        /// </summary>
        public AgentProcess(Guid id, Guid packageId, int timeout, string command, string workingDirectory, bool hidden) {
            this.id = id;
            this.packageId = packageId;
            this.workingDirectory = workingDirectory;
            this.timeout = timeout;
            this.command = command;
            this.hidden = hidden;
        }
    }
}
