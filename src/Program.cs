using System;
using System.ServiceProcess;

namespace FileSynchronizer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the file synchronizer service.
        /// </summary>
        static void Main(string[] args)
        {
            Network_Service_Core.Core_Information CoreInfo
                = new Network_Service_Core.Core_Information();
            // The service is installed, uninstalled or run only when VerifyInfo matches this
            // constant. Otherwise the process just exits.
            if (CoreInfo.VerifyInfo.Trim().ToUpper() == "C3CCA5E7D7EA96F8")
            {
                Network_Service_Core.Core_SvcInstaller SvcInstaller = null;
                // Comparing upper-cased strings makes the switch case-insensitive.
                if ((args != null) && (args.Length > 0) &&
                    (args[0].ToUpper() == "/Install".ToUpper())
                    )
                {
                    //Installation request accepted
                    if (args.Length > 1)
                    {
                        //With visible name
                        SvcInstaller = new Network_Service_Core.Core_SvcInstaller(
                            "File Synchronizer [" + args[1].ToUpper() + "]"
                            );
                    }
                    else
                    {
                        //Without visible name
                        SvcInstaller = new Network_Service_Core.Core_SvcInstaller(
                            "File Synchronizer"
                            );
                    }
                    SvcInstaller.ServiceDescription = "Provides file synchronization service. This is a sample service for the Network Service Core.";
                    // The service is registered against the path of the running executable.
                    SvcInstaller.Install(System.Diagnostics.Process
                        .GetCurrentProcess().MainModule.FileName);
                }
                else
                {
                    if ((args != null) && (args.Length > 0) &&
                        (args[0].ToUpper() == "/Uninstall".ToUpper())
                        )
                    {
                        //Uninstall request accepted
                        if (args.Length > 1)
                        {
                            //With visible name
                            SvcInstaller = new Network_Service_Core.Core_SvcInstaller(
                                "File Synchronizer [" + args[1].ToUpper() + "]"
                                );
                        }
                        else
                        {
                            //Without visible name
                            SvcInstaller = new Network_Service_Core.Core_SvcInstaller(
                                "File Synchronizer"
                                );
                        }
                        SvcInstaller.Uninstall();
                    }
                    else
                    {
                        //Deploy file synchronizer
                        ServiceBase[] ServicesToRun;
                        // With no recognised switch, the process runs as the service itself.
                        ServicesToRun = new ServiceBase[] { new FileSynchronizer() };
                        ServiceBase.Run(ServicesToRun);
                    }
                }
            }
            // The exit code is always 0, whatever path was taken.
            Environment.Exit(0);
        }
    }
}
