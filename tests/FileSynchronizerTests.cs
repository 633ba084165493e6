using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FileSynchronizer.Tests
{
    /// <summary>
    /// Starts and stops the service as the service host does. One class: the tests share Config.ini.
    /// </summary>
    public class FileSynchronizerTests
    {
        /// <summary>
        /// Exposes the protected OnStart and OnStop to the tests.
        /// </summary>
        class Host : FileSynchronizer
        {
            public void Begin() { OnStart(new string[0]); }
            public void End() { OnStop(); }
        }

        string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string strConfig = new Network_Service_Core.Core_Configuration().ConfigFileName;
        string strLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");

        public FileSynchronizerTests()
        {
            Directory.CreateDirectory(strDir);
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port. The listener is stopped so the
        /// service can bind that port.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        /// <summary>
        /// Writes Config.ini and starts a service with it.
        /// </summary>
        Host Start(string strIP, int iPort, string strFile)
        {
            // An empty IP starts the service as the server.
            File.WriteAllText(strConfig, "[Synchronization]\nFrequency=1\nFilename=" + strFile
                + "\n[Connection]\nIP=" + strIP + "\nPort=" + iPort + "\n");
            Host host = new Host();
            host.Begin();
            return host;
        }

        /// <summary>
        /// Polls every 100 ms, at most 100 times (about 10 s). An IOException is ignored because
        /// the service may be writing the file at that moment. Returns the last text read, or null
        /// if none could be read, so a failed assert shows it.
        /// </summary>
        static string ReadWhenEqual(string strFile, string strExpected)
        {
            string strText = null;
            for (int i = 0; (i < 100) && (strText != strExpected); i++)
            {
                Thread.Sleep(100);
                try { strText = File.ReadAllText(strFile); } catch (IOException) { }
            }
            return strText;
        }

        [Fact]
        public void ClientFollowsServerFile()
        {
            string strServerFile = Path.Combine(strDir, "server.txt");
            string strClientFile = Path.Combine(strDir, "client.txt");
            File.WriteAllText(strServerFile, "first version");
            int iPort = FreePort();
            // The server starts first because the client connects when it starts.
            Host server = Start("", iPort, strServerFile);
            Host client = Start("127.0.0.1", iPort, strClientFile);

            Assert.Equal("first version", ReadWhenEqual(strClientFile, "first version"));
            File.WriteAllText(strServerFile, "second version");
            Assert.Equal("second version", ReadWhenEqual(strClientFile, "second version"));

            //A client that connects later gets the unchanged file too
            client.End();
            string strLateFile = Path.Combine(strDir, "late.txt");
            client = Start("127.0.0.1", iPort, strLateFile);
            Assert.Equal("second version", ReadWhenEqual(strLateFile, "second version"));

            client.End();
            server.End();
            Assert.Contains("The file synchronizer stopped.", File.ReadAllText(strLog));
        }

        [Fact]
        public void RefusesToStartWithoutWhatItNeeds()
        {
            string strFile = Path.Combine(strDir, "file.txt");
            File.Delete(strConfig);
            new Host().Begin();
            Assert.Contains("Inexistent configuration file", File.ReadAllText(strLog));

            Start("", 0, strFile);
            Assert.Contains("Illegal port", File.ReadAllText(strLog));

            Start("", FreePort(), strFile);
            Assert.Contains("Unaccessible file", File.ReadAllText(strLog));

            // 5000 bytes is above the size the service accepts.
            File.WriteAllBytes(strFile, new byte[5000]);
            Start("", FreePort(), strFile);
            Assert.Contains("The file size is too large!", File.ReadAllText(strLog));

            // Nothing listens on a fresh free port, so the connection fails.
            Start("127.0.0.1", FreePort(), strFile);
            Assert.Contains("Failed to connect to the server.", File.ReadAllText(strLog));
        }
    }
}
