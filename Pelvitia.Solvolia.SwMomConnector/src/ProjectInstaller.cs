/*
 * Sets up installation of the connector as a Windows service that runs under the LocalSystem
 * account and starts automatically, with both installers added to this installer's collection.
 */
#region Using directives

using System.ComponentModel;
using System.Configuration.Install;

#endregion

namespace Pelvitia.Solvolia.SwMomConnector
{
    public partial class ProjectInstaller
    {
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.AfterInstall +=
                new InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);

            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DisplayName = "Solvolia MOM Connector";
            this.serviceInstaller1.ServiceName = "Solvolia MOM Connector";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private Container components = null;

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}
