/*
 * Registers the program as an automatically started Windows service named "DualShield Assistant"
 * that runs as LocalSystem. Install first stops any existing service of that name if it is not
 * already stopped and uninstalls it, then runs the base installation. After installation, a
 * handler starts the service.
 */
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using System.ComponentModel;

namespace DSAssist
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        private const string ServiceName = "DualShield Assistant";

        public ProjectInstaller()
        {
            AfterInstall += ServiceInstaller_AfterInstall;
            BeforeUninstall += ServiceInstaller_BeforeUnInstall;
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            var controllers = ServiceController.GetServices();

            if (controllers.Any(s => s.ServiceName == ServiceName))
            {
                // Any has already found a match, and service names are unique, so Single returns
                // exactly one.
                var sc = controllers.Single(s => s.ServiceName == ServiceName);
                // Stop throws if the service is not running, so only a running one is stopped, and
                // waited on until it has stopped.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                }

                // A separate ServiceInstaller with a fresh context removes the old registration,
                // leaving this installer's own state untouched.
                var rollbackInstaller = new ServiceInstaller
                {
                    Context = new InstallContext(),
                    ServiceName = ServiceName
                };
                rollbackInstaller.Uninstall(null);
            }
            // Every controller returned by GetServices is disposed, whether or not a match was
            // found.
            foreach (var controller in controllers) controller.Dispose();

            base.Install(stateSaver);
        }

        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (var serviceController = new ServiceController(ServiceName))
            {
                // Start throws if the service cannot be started, so a failed start surfaces during
                // installation.
                serviceController.Start();
            }
        }

        private void ServiceInstaller_BeforeUnInstall(object sender, InstallEventArgs e) {}

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e) {}
        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e) {}
    }
}
