using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;

namespace FileSynchronizer
{
    /// <summary>
    /// Represents the Windows service (control class)
    /// </summary>
    public class FileSynchronizer : ServiceBase
    {
        /// <summary>
        /// The name of the monitoring file
        /// </summary>
        string strFileLocation;
        string strIP;
        ushort sPort;
        ushort sFrequency;

        /// <summary>
        /// The configuration file object for the core module
        /// </summary>
        Network_Service_Core.Core_Configuration CoreConfig
            = new Network_Service_Core.Core_Configuration();
        /// <summary>
        /// The data security object for the core module.
        /// </summary>
        Network_Service_Core.Core_DataSecurity CoreDS
            = new Network_Service_Core.Core_DataSecurity();
        /// <summary>
        /// The command object for the core module.
        /// </summary>
        Network_Service_Core.Core_NetCommand CoreCmd
            = new Network_Service_Core.Core_NetCommand();
        /// <summary>
        /// The multithread object for the core module.
        /// </summary>
        Network_Service_Core.Core_SafeThread CoreThread
            = new Network_Service_Core.Core_SafeThread();

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "File Synchronizer";
        }

        DateTime dtFileTime = DateTime.Now;

        public FileSynchronizer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This method is called when the file synchronizer service is started.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                CoreConfig.MakeLog(null); //Clear log
                if (!File.Exists(CoreConfig.ConfigFileName.Trim()))
                {
                    CoreConfig.MakeLog("Inexistent configuration file");
                    this.Stop();
                    return;
                }
                //Read synchronization frequency
                sFrequency = Convert.ToUInt16(CoreConfig.GetConfigValue(
                    "Synchronization", "Frequency").Trim());
                // Any value outside 1 to 60 seconds falls back to 5. A non-numeric value or one
                // above 65535 throws instead, and the catch below stops the service.
                if ((sFrequency < 1) || (sFrequency > 60))
                {
                    sFrequency = 5; //5 seconds per sync by default
                }
                //Read IP address
                strIP = CoreConfig.GetConfigValue("Connection", "IP").Trim();
                //Read port
                sPort = Convert.ToUInt16(CoreConfig.GetConfigValue(
                    "Connection", "Port").Trim());
                // Zero passes the conversion but cannot be used as a port, so it stops the
                // service.
                if (sPort == 0)
                {
                    CoreConfig.MakeLog("Illegal port");
                    this.Stop();
                    return;
                }
                //Read filename
                strFileLocation = CoreConfig.GetConfigValue(
                    "Synchronization", "Filename").Trim();
                // Trim has already run on this value, so only an empty setting is caught here.
                if ((strFileLocation == null) || (strFileLocation.Length == 0))
                {
                    CoreConfig.MakeLog("Unaccessible file");
                    this.Stop();
                    return;
                }
                // The handlers are attached before Start so that no connection or packet event is
                // missed. OnStop detaches them in its finally block.
                CoreCmd.OnConnection += new Network_Service_Core
                    .Core_NetCommand.ConnectionNotify(CoreCmd_OnConnection);
                CoreCmd.OnReceived += new Network_Service_Core
                    .Core_NetCommand.ReceiveCmd(CoreCmd_OnReceived);
                // An empty IP selects server mode. Only the server needs the file to exist
                // beforehand, because the client creates it on first receipt.
                if ((strIP == null) || (strIP.Length == 0))
                {
                    //This is the server, accepting incomming connection
                    if (!File.Exists(strFileLocation))
                    {
                        CoreConfig.MakeLog("Unaccessible file");
                        this.Stop();
                        return;
                    }
                    FileInfo fileInfo = new FileInfo(strFileLocation);
                    // Files over 4069 bytes are refused at startup. The checker applies the same
                    // bound on every tick.
                    if (fileInfo.Length > 4069)
                    {
                        CoreConfig.MakeLog(
                            "The file size is too large! This is only a sample service.");
                        this.Stop();
                        return;
                    }
                    //The client may not be connected at the time
                    CoreCmd.Initialize(true, '?');
                    //Start listening
                    if (CoreCmd.Start(strIP, sPort))
                    {
                        CoreConfig.MakeLog("The server is in listening state now.");
                    }
                    else
                    {
                        CoreConfig.MakeLog("Failed to open the port.");
                        this.Stop();
                        return;
                    }
                    CoreConfig.MakeLog(strFileLocation + " will be synchronized to the client every "
                        + sFrequency.ToString() + " second(s).");
                    // The interval is in tenths of a second, so 5 s becomes 50 and the maximum of
                    // 60 s becomes 600, which fits in a ushort.
                    CoreThread.Create(new Network_Service_Core.Core_SafeThread
                        .InvokingFunction(CoreThread_OnChecking),
                        (ushort)(sFrequency * 10)); //Updating of 0.1 seconds per time
                    CoreThread.Start(false);
                }
                else
                {
                    //This is a client, making connection to the server
                    CoreCmd.Initialize(false, '?');
                    // The client starts no checking thread. It only writes what the server pushes.
                    if (CoreCmd.Start(strIP, sPort))
                    {
                        CoreConfig.MakeLog(
                            "The connection with the server established.");
                    }
                    else
                    {
                        CoreConfig.MakeLog("Failed to connect to the server.");
                        this.Stop();
                        return;
                    }
                    CoreConfig.MakeLog(strFileLocation
                        + " will be synchronized from the server every "
                        + sFrequency.ToString() + " second(s).");
                }
                CoreConfig.MakeLog("The file synchronizer started.");
            }
            catch (Exception ex)
            {
                // Any failure during startup, including a bad number in the configuration, is
                // logged and stops the service.
                CoreConfig.MakeLog(ex.Message);
                this.Stop();
            }
        }

        /// <summary>
        /// This method is called when the file synchronizer service is stopped.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // The connection is closed before the checking thread is stopped.
                if (CoreCmd.IsConnected) CoreCmd.Stop();
                if (CoreCmd.IsInitialized) CoreCmd.Uninitialize();
                if (CoreThread.IsVaild)
                {
                    CoreThread.Stop();
                    CoreThread.Terminate(35);
                }
                CoreConfig.MakeLog("The file synchronizer stopped.");
            }
            catch (Exception ex)
            {
                CoreConfig.MakeLog(ex.Message);
            }
            finally
            {
                // Removing with a new delegate works because delegates compare equal by target and
                // method. The finally block makes this run even when shutdown throws.
                CoreCmd.OnConnection -= new Network_Service_Core
                    .Core_NetCommand.ConnectionNotify(CoreCmd_OnConnection);
                CoreCmd.OnReceived -= new Network_Service_Core
                    .Core_NetCommand.ReceiveCmd(CoreCmd_OnReceived);
            }
        }

        void CoreCmd_OnConnection(Network_Service_Core.Core_NetCommand Sender,
            bool Connected, string Remote)
        {
            try
            {
                if (Connected)
                {
                    CoreConfig.MakeLog(
                        "The connection with [" + Remote.Trim() + "] established.");
                    // MinValue never equals a real LastWriteTime, so the next check resends the
                    // whole file to the client that just joined.
                    dtFileTime = DateTime.MinValue; //Send the file to the new client
                }
                else
                {
                    CoreConfig.MakeLog(
                        "The connection with [" + Remote.Trim() + "] interrupted.");
                }
            }
            catch (Exception ex)
            {
                CoreConfig.MakeLog(ex.Message);
            }
        }

        void CoreCmd_OnReceived(Network_Service_Core.Core_NetCommand Sender,
            byte[] CmdPackage, string Remote)
        {
            try
            {
                if (CmdPackage != null)
                {
                    //Parse the package
                    short sCmdID = 0;
                    byte[] byFileData = CoreCmd.ParsePackage(CmdPackage, ref sCmdID);
                    // Command ID 0 carries file contents. It matches the ID the server passes to
                    // GeneratePackage.
                    if ((byFileData != null) && (sCmdID == 0))
                    {
                        //This is a file information command; update the file
                        CoreConfig.MakeLog("File Received [ "
                            + byFileData.Length.ToString() + " byte(s) ]");
                        // FileMode.Create truncates any existing file, so each package replaces
                        // the whole content. ReadWrite sharing lets other processes keep the file
                        // open.
                        using (FileStream fStream = new FileStream(
                            strFileLocation.Trim(),
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.ReadWrite))
                        {
                            fStream.Write(byFileData, 0, byFileData.Length);
                        }
                    }
                    else
                    {
                        CoreConfig.MakeLog("Inaccurate command ID or data");
                    }
                }
            }
            catch (Exception ex)
            {
                CoreConfig.MakeLog(ex.Message);
            }
        }

        /// <summary>
        /// Check to see if the file has been modified.
        /// </summary>
        void CoreThread_OnChecking()
        {
            try
            {
                if (CoreCmd.IsConnected)
                {
                    FileInfo fileInfo = new FileInfo(strFileLocation.Trim());

                    // Equality, not ordering, is compared, so a rollback to an older timestamp is
                    // also sent. A file over the limit leaves dtFileTime unchanged and is skipped
                    // on every tick until it shrinks.
                    if ((dtFileTime != fileInfo.LastWriteTime) && (fileInfo.Length <= 4069))
                    {
                        byte[] byData;
                        using (FileStream fStream = new FileStream(
                            strFileLocation.Trim(),
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite))
                        {
                            byData = new byte[fStream.Length];
                            fStream.Read(byData, 0, byData.Length);
                        }
                        // The timestamp is recorded before the package is built. If building or
                        // sending fails, the same version is not retried until the file changes
                        // again.
                        dtFileTime = fileInfo.LastWriteTime;

                        byte[] byCmd = CoreCmd.GeneratePackage(0,
                            false, //Encrypt is disabled.
                            byData);
                        if (byCmd != null)
                        {
                            CoreCmd.SendCmd(byCmd);
                            CoreConfig.MakeLog("File Sent [ "
                                + byData.Length.ToString() + " byte(s) ]");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CoreConfig.MakeLog(ex.Message);
            }
        }
    }
}
