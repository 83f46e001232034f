/*
 * Registers the service to run under LocalSystem and start automatically. Once installation
 * finishes, the AfterInstall handler starts the service and then adds a read-and-execute allow
 * rule for authenticated users to the folder that holds the service assembly.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SmartKrollService
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ComponentModel.Container components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adding both installers to Installers is what applies the account and service settings at
        /// install time, and the AfterInstall hook is what makes installing also start the service.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "Smart Kroll Manager";
            this.serviceInstaller1.DisplayName = "SmartKrollService";
            this.serviceInstaller1.ServiceName = "SmartKrollService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            // get the name of the service and instantiate that service controller
            System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController(serviceInstaller1.ServiceName);
            // If Start throws, nothing here catches it, so the folder permission below is never
            // added.
            serviceController.Start(); 


        string asmLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(typeof(SmartKrollMgr)).Location);
        System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
        // This constructor sets no inheritance flags, so the rule covers the directory itself but
        // not the files or subfolders inside it.
        System.Security.AccessControl.FileSystemAccessRule accessRule = new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow);

        if (!string.IsNullOrEmpty(asmLocation) && System.IO.Directory.Exists(asmLocation))
        {
            System.Security.AccessControl.DirectorySecurity dirSecurity = System.IO.Directory.GetAccessControl(asmLocation);

            // AddAccessRule merges the rule into the ACL read just above instead of replacing it.
            dirSecurity.AddAccessRule(accessRule);

            System.IO.Directory.SetAccessControl(asmLocation, dirSecurity);
        }
        }
    }
}
