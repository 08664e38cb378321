// Stand-in for the PingView library (outside code that can't be had): defaults, the XML names of
// the proxy's answers, and the client that asks a PingView server for its ping collection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PingView
{
    public static class PVHelperDefaults
    {
        public const int DefaultProxyServerPort = 8880;
    }

    public static class PVHttpParser
    {
        public const string NodeNameRoot = "PingResponse";
        public const string NodeNameNested = "Result";
        public const string NodeNameCollection = "PingCollection";
        public const string AttrPingType = "type";
        public const string AttrDateTime = "datetime";
        public const string AttrHost = "host";
        public const string AttrPort = "port";
        public const string AttrRoundTrip = "roundtrip";
        public const string AttrIPAddress = "ip";
        public const string AttrStatus = "status";
        public const string AttrErrorMessage = "error";
    }

    /// <summary>
    /// Asks a PingView server for its collection. The exchange: the client sends the password and
    /// the guid, a line each; the server answers a line ReplyAccepted followed by the collection
    /// XML, or a line ReplyRefused followed by the reason, and closes.
    /// </summary>
    public class CollectionClient
    {
        public const string ReplyAccepted = "OK";
        public const string ReplyRefused = "REFUSED";
        private const int iTimeoutMs = 5000;

        private readonly string sHost;
        private readonly string sPassword;
        private readonly int iPort;

        public CollectionClient(string sHost, string sPassword, int iPort)
        {
            this.sHost = sHost;
            this.sPassword = sPassword;
            this.iPort = iPort;
        }

        public bool RequestCollection(Guid guid, out DateTime dtLast, out IPAddress ipAddr, out string sResponse)
        {
            dtLast = DateTime.MinValue;
            ipAddr = null;

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(sHost, iPort).Wait(iTimeoutMs))
                        throw new TimeoutException(String.Format("no answer from {0}:{1}", sHost, iPort));

                    client.ReceiveTimeout = iTimeoutMs;
                    ipAddr = ((IPEndPoint)client.Client.RemoteEndPoint).Address;

                    NetworkStream stream = client.GetStream();
                    byte[] arrRequest = Encoding.UTF8.GetBytes(String.Format("{0}\n{1}\n", sPassword, guid));
                    stream.Write(arrRequest, 0, arrRequest.Length);

                    using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                    {
                        string sStatus = sr.ReadLine();
                        sResponse = sr.ReadToEnd();
                        if (sStatus != ReplyAccepted)
                            return false;
                    }
                    dtLast = DateTime.Now;
                    return true;
                }
            }
            catch (Exception exc)
            {
                Exception excBase = exc.GetBaseException();
                sResponse = String.Format("PingView server {0}:{1}: {2}", sHost, iPort, excBase.Message);
                return false;
            }
        }
    }
}
