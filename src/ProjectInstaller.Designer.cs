namespace BisClientProxyWcfServer
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.BisClientProxyWcfServerServiceInstaller = new Bis.Core.WinServiceInstallerEx();
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            // 
            // BisClientProxyWcfServerServiceInstaller
            // 
            this.BisClientProxyWcfServerServiceInstaller.Description = "Bis Client proxy Wcf Server";
            this.BisClientProxyWcfServerServiceInstaller.DisplayName = "A1_BisClientproxyWcfServer";
            this.BisClientProxyWcfServerServiceInstaller.ServiceName = "BIS ClientProxy WCF Server";
            this.BisClientProxyWcfServerServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.BisClientProxyWcfServerServiceInstaller.ServicesDependedOn = new string[] { "WinMgmt" };
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.BisClientProxyWcfServerServiceInstaller,
                this.serviceProcessInstaller});
        }

        private Bis.Core.WinServiceInstallerEx BisClientProxyWcfServerServiceInstaller;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
    }
}
