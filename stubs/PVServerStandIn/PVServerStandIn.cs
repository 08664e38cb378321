// Stand-in for the PingView server (a host program that can't be had): listens on loopback and
// answers CollectionClient with the collection from an XML file for the right password, and a
// refusal for a wrong one.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using PingView;

namespace PVServerStandIn
{
    public static class PVServerStandIn
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono PVServerStandIn.exe <port> <password> <collection.xml>");
                return 2;
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
            listener.Start();
            Console.WriteLine("PingView server stand-in listening on {0}", listener.LocalEndpoint);
            Serve(listener, args[1], File.ReadAllText(args[2]));
            return 0;
        }

        /// <summary>
        /// Answers one client at a time until the listener is stopped.
        /// </summary>
        public static void Serve(TcpListener listener, string sPassword, string sCollection)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    using (client)
                    {
                        client.ReceiveTimeout = 5000;
                        NetworkStream stream = client.GetStream();
                        StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                        string sPw = sr.ReadLine();
                        string sGuid = sr.ReadLine();
                        string sAnswer = sPw == sPassword
                            ? String.Format("{0}\n{1}", CollectionClient.ReplyAccepted, sCollection)
                            : String.Format("{0}\nPassword refused for {1}", CollectionClient.ReplyRefused, sGuid);
                        byte[] arrAnswer = Encoding.UTF8.GetBytes(sAnswer);
                        stream.Write(arrAnswer, 0, arrAnswer.Length);
                    }
                }
                catch (Exception exc)
                {
                    Console.Error.WriteLine(exc.Message);
                }
            }
        }
    }
}
