// Replacement for the Network Service Core class Core_SvcInstaller, written from its callers in src/.
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace Network_Service_Core
{
    /// <summary>
    /// Registers or removes a service with the framework's own installer classes.
    /// </summary>
    public class Core_SvcInstaller
    {
        string strServiceName;
        public string ServiceDescription = "";

        public Core_SvcInstaller(string strName)
        {
            strServiceName = strName;
        }

        /// <summary>
        /// Registers the service that runs the given executable.
        /// </summary>
        public void Install(string strExePath)
        {
            CreateInstaller(strExePath).Install(new Hashtable());
        }

        /// <summary>
        /// Removes the service.
        /// </summary>
        public void Uninstall()
        {
            CreateInstaller(Process.GetCurrentProcess().MainModule.FileName).Uninstall(null);
        }

        TransactedInstaller CreateInstaller(string strExePath)
        {
            TransactedInstaller Installer = new TransactedInstaller();
            Installer.Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installer.Installers.Add(new ServiceInstaller
            {
                ServiceName = strServiceName,
                DisplayName = strServiceName,
                Description = ServiceDescription,
                StartType = ServiceStartMode.Automatic
            });
            Installer.Context = new InstallContext(null, new string[] { "/assemblypath=" + strExePath });
            return Installer;
        }
    }
}
