// Replacement for the Network Service Core class Core_NetCommand, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Network_Service_Core
{
    /// <summary>
    /// Sends and receives command packages over TCP, as the server or the client.
    /// A package is: the mark (1 byte), the command ID (2 bytes), the data length (4 bytes), the data.
    /// </summary>
    public class Core_NetCommand
    {
        public delegate void ConnectionNotify(Core_NetCommand Sender, bool Connected, string Remote);
        public delegate void ReceiveCmd(Core_NetCommand Sender, byte[] CmdPackage, string Remote);
        public event ConnectionNotify OnConnection;
        public event ReceiveCmd OnReceived;

        const int HeaderSize = 7;
        bool bServer;
        byte byMark;
        bool bInitialized;
        TcpListener Listener;
        List<TcpClient> lstConnections = new List<TcpClient>();

        public bool IsInitialized
        {
            get { return bInitialized; }
        }

        /// <summary>
        /// Server: a client is connected; client: still connected to the server.
        /// </summary>
        public bool IsConnected
        {
            get { lock (lstConnections) return lstConnections.Count > 0; }
        }

        public void Initialize(bool bIsServer, char chMark)
        {
            bServer = bIsServer;
            byMark = (byte)chMark;
            bInitialized = true;
        }

        public void Uninitialize()
        {
            Stop();
            bInitialized = false;
        }

        /// <summary>
        /// Server: listens on the port on all addresses. Client: connects to the IP and port.
        /// </summary>
        public bool Start(string strIP, int iPort)
        {
            try
            {
                if (bServer)
                {
                    Listener = new TcpListener(IPAddress.Any, iPort);
                    Listener.Start();
                    TcpListener listener = Listener;
                    StartThread(() =>
                    {
                        while (true) Attach(listener.AcceptTcpClient());
                    });
                }
                else
                {
                    Attach(new TcpClient(strIP, iPort));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the listener and every connection.
        /// </summary>
        public void Stop()
        {
            if (Listener != null) Listener.Stop();
            Listener = null;
            lock (lstConnections)
            {
                foreach (TcpClient client in lstConnections) client.Close();
                lstConnections.Clear();
            }
        }

        /// <summary>
        /// Sends the package to the connected peer(s).
        /// </summary>
        public void SendCmd(byte[] byPackage)
        {
            lock (lstConnections)
            {
                foreach (TcpClient client in lstConnections)
                {
                    try
                    {
                        client.GetStream().Write(byPackage, 0, byPackage.Length);
                    }
                    catch (Exception)
                    {
                        client.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a package; this replacement does no encryption and returns null when it is asked for.
        /// </summary>
        public byte[] GeneratePackage(short sCmdID, bool bEncrypt, byte[] byData)
        {
            if (bEncrypt) return null;
            byte[] byPackage = new byte[HeaderSize + byData.Length];
            byPackage[0] = byMark;
            BitConverter.GetBytes(sCmdID).CopyTo(byPackage, 1);
            BitConverter.GetBytes(byData.Length).CopyTo(byPackage, 3);
            byData.CopyTo(byPackage, HeaderSize);
            return byPackage;
        }

        /// <summary>
        /// Returns the data of the package and sets its command ID, or null when the mark or the length is wrong.
        /// </summary>
        public byte[] ParsePackage(byte[] byPackage, ref short sCmdID)
        {
            if ((byPackage.Length < HeaderSize) || (byPackage[0] != byMark) ||
                (BitConverter.ToInt32(byPackage, 3) != byPackage.Length - HeaderSize))
            {
                return null;
            }
            sCmdID = BitConverter.ToInt16(byPackage, 1);
            byte[] byData = new byte[byPackage.Length - HeaderSize];
            Array.Copy(byPackage, HeaderSize, byData, 0, byData.Length);
            return byData;
        }

        static void StartThread(ThreadStart Work)
        {
            Thread thread = new Thread(() =>
            {
                try { Work(); }
                catch (Exception) { }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Takes in a new connection and reads whole packages off it until it ends.
        /// </summary>
        void Attach(TcpClient client)
        {
            string strRemote = client.Client.RemoteEndPoint.ToString();
            lock (lstConnections) lstConnections.Add(client);
            OnConnection?.Invoke(this, true, strRemote);
            StartThread(() =>
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] byHeader;
                    while ((byHeader = ReadBytes(stream, new byte[HeaderSize])) != null)
                    {
                        int iLength = BitConverter.ToInt32(byHeader, 3);
                        if (iLength < 0) break;
                        byte[] byPackage = new byte[HeaderSize + iLength];
                        byHeader.CopyTo(byPackage, 0);
                        if (ReadBytes(stream, byPackage, HeaderSize) == null) break;
                        OnReceived?.Invoke(this, byPackage, strRemote);
                    }
                }
                finally
                {
                    lock (lstConnections) lstConnections.Remove(client);
                    client.Close();
                    OnConnection?.Invoke(this, false, strRemote);
                }
            });
        }

        /// <summary>
        /// Fills the buffer from the offset on; null when the stream ends first.
        /// </summary>
        static byte[] ReadBytes(Stream stream, byte[] byBuffer, int iOffset = 0)
        {
            while (iOffset < byBuffer.Length)
            {
                int iRead = stream.Read(byBuffer, iOffset, byBuffer.Length - iOffset);
                if (iRead <= 0) return null;
                iOffset += iRead;
            }
            return byBuffer;
        }
    }
}
