/*
 * Registers the Windows service at install time. It takes the installers built by
 * InitializeComponent, replaces the designer's service name with WinService.ManagerServiceName,
 * sets automatic start, and adds a restart-on-failure action.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Bis.Core;

namespace BisClientProxyWcfServer
{
    /// <summary>
    /// Projectinstallerclass
    /// </summary>
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ProjectInstaller()
        {
            // Must run first, since it creates the installer objects that the lines below modify.
            this.InitializeComponent();

            // change ServiceName here
            this.BisClientProxyWcfServerServiceInstaller.ServiceName = WinService.ManagerServiceName;
            this.BisClientProxyWcfServerServiceInstaller.StartType = ServiceStartMode.Automatic;

            // Restart service in case of failures
            BisClientProxyWcfServerServiceInstaller.FailCountResetTime = 0;

            // The delay before the restart is 60000 milliseconds, which is one minute.
            BisClientProxyWcfServerServiceInstaller.FailureActions.Add(new FailureAction(RecoverAction.RestartService, 60000));
        }
    }
}
