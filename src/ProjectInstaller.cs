/*
 * Registers the service with Windows when run by the installer tool. InitializeComponent builds a
 * process installer that runs the service under the NetworkService account, and a service
 * installer that names it and sets automatic start. It also hooks AfterInstall, so the service
 * starts right away instead of waiting for the next boot.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.ComponentModel;
using System.ServiceProcess;

namespace CalraNix
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        #region Component Designer generated code

        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        #endregion
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            
            // The service is looked up by ServiceName, so this must match the name installed in
            // InitializeComponent. With only automatic start, the service would not run until the
            // machine restarts.
            new System.ServiceProcess.ServiceController(serviceInstaller1.ServiceName).Start();

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.NetworkService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Solnetor Service to obtain a Windows username from an IP Address";
            this.serviceInstaller1.ServiceName = "Pridefen Username Service";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }

    }
}
