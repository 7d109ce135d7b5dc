/*
 * Lets installer tools find the service installers added by InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace ZalleTor.App.Core {
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer {
        public ProjectInstaller() {
            InitializeComponent();
        }
    }
}
