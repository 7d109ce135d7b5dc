/*
 * Carries what is needed to launch an application: a package id, a command line and a package
 * name. It is serializable, so it can be returned through the service contract.
 */
using System;

namespace ZalleTor.App.CoreAPI.Applications {
    [Serializable]
    public class ApplicationLaunchInfo {
        private Guid packageId;
        private string command;
        private string packageName;

        public Guid PackageId {
            get { return packageId; }
        }
        public string Command {
            get { return command; }
            set { command = value; }
        }
        public string PackageName {
            get { return packageName; }
        }

        public ApplicationLaunchInfo(Guid packageId, string command, string packageName)
        {
            // Only the command is validated, and null or empty throws. packageId and packageName
            // are stored as given, so Guid.Empty or a null name is accepted.
            if (string.IsNullOrEmpty(command)) {
                throw new ArgumentNullException("command", "Příkaz pro spuštění aplikace je prázdný.");
            }

            this.packageId = packageId;
            this.command = command;
            this.packageName = packageName;
        }
        public override string ToString()
        {
            // Yields, for example, "Editor" - ID: "…"; a null packageName formats as nothing
            // between the first pair of quotes.
            return string.Format("\"{0}\" - ID: \"{1}\"", packageName, packageId);
        }
    }
}
