/*
 * xUnit tests that run a PVHTTPWebServer on a free loopback port and check its HTTP answers: ICMP
 * and TCP pings, PingView server collection requests against an in-process TCP server, extensions,
 * proxy password and unknown-type errors, gzip output and the RequestProcessed event. Helpers pick
 * ports, start the server, send requests and parse the PingResponse XML. Test parallelization is
 * disabled for the whole assembly, so the tests run one after another.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

using PingView;
using PVHTTPExtensions;
using PVHTTPProxyLib;
using PVHTTPServerLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PVHTTPServer.Tests
{
    public class ServerLibTests
    {
        /// <summary>
        /// Binds port 0 so the OS picks a free loopback port, reads that port and releases it. The
        /// port is only known to be free at that moment, so another process could take it before
        /// the caller binds it.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int iPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return iPort;
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 s), then asserts the condition once more,
        /// so a condition that is never met fails the test instead of hanging it.
        /// </summary>
        internal static void WaitFor(Func<bool> fnDone)
        {
            for (int i = 0; i < 100 && !fnDone(); i++)
                Thread.Sleep(100);
            Assert.True(fnDone());
        }

        /// <summary>
        /// Builds a prefix ending in "/" from a free port and returns only once State reads
        /// Running, so requests can be sent at once. The caller owns and disposes the server.
        /// </summary>
        private static PVHTTPWebServer StartServer(out string sUrl, bool bExtensions = false, string sPassword = null, bool bCompress = false)
        {
            sUrl = String.Format("http://127.0.0.1:{0}/", FreePort());
            PVHTTPWebServer srv = new PVHTTPWebServer(sUrl, bExtensions, sPassword);
            srv.CompressResponses = bCompress;
            srv.Start();
            WaitFor(() => srv.State == PVHTTPWebServer.ERunState.Running);
            return srv;
        }

        internal static HttpWebResponse Send(string sUrl)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sUrl);
            req.Proxy = null;
            req.Timeout = 15000;
            try
            {
                return (HttpWebResponse)req.GetResponse();
            }
            catch (WebException exc) when (exc.Response != null)
            {
                // Error statuses such as 500 come back as the exception's response, so tests can
                // assert on status and body alike.
                return (HttpWebResponse)exc.Response;
            }
        }

        private static string Body(HttpWebResponse resp)
        {
            using (resp)
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Requires a 200 answer whose root is PingResponse and returns its first Result child.
        /// Tests reach the root and its other children through Parent.
        /// </summary>
        private static XElement Result(string sUrl)
        {
            HttpWebResponse resp = Send(sUrl);
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            XElement xeRoot = XDocument.Parse(Body(resp)).Root;
            Assert.Equal(PVHttpParser.NodeNameRoot, xeRoot.Name.LocalName);
            return xeRoot.Element(PVHttpParser.NodeNameNested);
        }

        [Fact]
        public void IcmpPingOfLocalhostSucceeds()
        {
            using (PVHTTPWebServer srv = StartServer(out string sUrl))
            {
                XElement xe = Result(sUrl + "?type=ping&host=localhost");
                Assert.Equal("0", (string)xe.Attribute(PVHttpParser.AttrStatus));
                Assert.True((long)xe.Attribute(PVHttpParser.AttrRoundTrip) >= 0);
                Assert.NotEqual("0.0.0.0", (string)xe.Attribute(PVHttpParser.AttrIPAddress));
            }
        }

        [Fact]
        public void TcpPingAnswersForListeningAndClosedPorts()
        {
            // The listener never accepts, but it keeps the port open, so a TCP connect to it still
            // succeeds.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iOpen = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                using (PVHTTPWebServer srv = StartServer(out string sUrl))
                {
                    XElement xeOpen = Result(sUrl + "?type=tcpping&host=localhost&port=" + iOpen);
                    Assert.Equal("0", (string)xeOpen.Attribute(PVHttpParser.AttrStatus));
                    Assert.Null(xeOpen.Attribute(PVHttpParser.AttrErrorMessage));

                    // A fresh FreePort port has no listener, so the connect is refused and the
                    // error text starts with "socket exception:".
                    XElement xeClosed = Result(sUrl + "?type=tcpping&host=localhost&port=" + FreePort());
                    Assert.NotEqual("0", (string)xeClosed.Attribute(PVHttpParser.AttrStatus));
                    Assert.StartsWith("socket exception:", (string)xeClosed.Attribute(PVHttpParser.AttrErrorMessage));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void PVServerRequestReturnsCollectionOrRefusal()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The thread answers on the listener until it is stopped: password "secret" gets the
            // one-host collection, and any other password gets a refusal.
            Thread thr = new Thread(() => PVServerStandIn.PVServerStandIn.Serve(listener, "secret", "<PingCollection><Ping host=\"a\" /></PingCollection>"));
            thr.Start();
            try
            {
                using (PVHTTPWebServer srv = StartServer(out string sUrl))
                {
                    // pw is the last term, so each password is simply appended to the same query.
                    string sQuery = String.Format("{0}?type=pvserver&host=localhost&port={1}&guid={2}&pw=", sUrl, iPort, Guid.NewGuid());
                    XElement xeOk = Result(sQuery + "secret");
                    Assert.Equal("0", (string)xeOk.Attribute(PVHttpParser.AttrStatus));
                    Assert.Equal("a", (string)xeOk.Parent.Element(PVHttpParser.NodeNameCollection).Element("Ping").Attribute("host"));

                    XElement xeBad = Result(sQuery + "wrong");
                    Assert.Equal("1000", (string)xeBad.Attribute(PVHttpParser.AttrStatus));
                    Assert.Contains("refused", (string)xeBad.Attribute(PVHttpParser.AttrErrorMessage));
                    Assert.Null(xeBad.Parent.Element(PVHttpParser.NodeNameCollection));
                }
            }
            finally
            {
                // Stopping the listener makes AcceptTcpClient throw, which ends Serve, so the join
                // can return.
                listener.Stop();
                thr.Join(5000);
            }
        }

        [Fact]
        public void ExtensionIsLoadedAndAnswers()
        {
            using (PVHTTPWebServer srv = StartServer(out string sUrl, bExtensions: true))
            {
                // With extensions enabled, the dictionary is keyed by token. xtest1 answers with
                // status 0 and puts its success text in the error attribute.
                Assert.Contains("xtest1", srv.Extensions.Dictionary.Keys);
                XElement xe = Result(sUrl + "?type=xtest1&host=h");
                // The request type is written on the root element, which is Result's parent.
                Assert.Equal("xtest1", (string)xe.Parent.Attribute(PVHttpParser.AttrPingType));
                Assert.Equal("0", (string)xe.Attribute(PVHttpParser.AttrStatus));
                Assert.Equal("XTest1 successful", (string)xe.Attribute(PVHttpParser.AttrErrorMessage));
            }
        }

        [Fact]
        public void BadPasswordAndUnknownTypeGet500()
        {
            using (PVHTTPWebServer srv = StartServer(out string sUrl, bExtensions: true, sPassword: "pxy"))
            {
                HttpWebResponse resp = Send(sUrl + "?type=ping&host=localhost&pxypw=nope");
                Assert.Equal(HttpStatusCode.InternalServerError, resp.StatusCode);
                Assert.EndsWith("ERROR: Invalid or missing proxy password in request", Body(resp));

                resp = Send(sUrl + "?type=xtest1&host=h");
                Assert.Equal(HttpStatusCode.InternalServerError, resp.StatusCode);
                Assert.EndsWith("ERROR: Invalid or missing proxy password in request", Body(resp));

                // This request carries the right password, so its 500 comes from the unknown type.
                resp = Send(sUrl + "?type=bogus&host=h&pxypw=pxy");
                Assert.Equal(HttpStatusCode.InternalServerError, resp.StatusCode);
                Assert.EndsWith("ERROR: Invalid query terms/request type", Body(resp));

                // With the right password, the same extension request goes through.
                Assert.Equal("0", (string)Result(sUrl + "?type=xtest1&host=h&pxypw=pxy").Attribute(PVHttpParser.AttrStatus));
            }
        }

        [Fact]
        public void CompressedAnswerDecodesToXml()
        {
            using (PVHTTPWebServer srv = StartServer(out string sUrl, bExtensions: true, bCompress: true))
            using (HttpWebResponse resp = Send(sUrl + "?type=xtest1&host=h"))
            {
                // Send does not decompress, so the header is visible here and the body is unzipped
                // by hand.
                Assert.Equal("gzip", resp.Headers["Content-Encoding"]);
                using (GZipStream zip = new GZipStream(resp.GetResponseStream(), CompressionMode.Decompress))
                using (StreamReader sr = new StreamReader(zip))
                {
                    XElement xeRoot = XDocument.Parse(sr.ReadToEnd()).Root;
                    Assert.Equal("XTest1 successful", (string)xeRoot.Element(PVHttpParser.NodeNameNested).Attribute(PVHttpParser.AttrErrorMessage));
                }
            }
        }

        [Fact]
        public void RequestProcessedLogsSuccessAndError()
        {
            List<string> lstLog = new List<string>();
            using (PVHTTPWebServer srv = StartServer(out string sUrl, bExtensions: true))
            {
                // The event may be raised on another thread, so every use of the list is locked.
                srv.RequestProcessed += (o, e) => { lock (lstLog) lstLog.Add(e.Text); };
                // Responses are closed at once. The log entries may arrive after the replies,
                // hence the wait for two.
                Send(sUrl + "?type=xtest1&host=h").Close();
                Send(sUrl + "?type=bogus&host=h").Close();
                WaitFor(() => { lock (lstLog) return lstLog.Count == 2; });
            }
            Assert.Contains(lstLog, s => s.Contains("Extension request 'xtest1' success"));
            Assert.Contains(lstLog, s => s.Contains("ERROR: Invalid query terms/request type"));
        }

        /// <summary>
        /// Splits "type=ping&amp;host=h" into type→ping and host→h, with no URL decoding. Every
        /// term must hold one "=", since a term without one makes [1] throw
        /// IndexOutOfRangeException.
        /// </summary>
        private static PVHTTPWebServer.RequestPackage Package(string sQuery)
        {
            NameValueCollection coll = new NameValueCollection();
            foreach (string sPair in sQuery.Split('&'))
                coll.Add(sPair.Split('=')[0], sPair.Split('=')[1]);
            return new PVHTTPWebServer.RequestPackage(coll);
        }

        [Fact]
        public void RequestPackageRules()
        {
            // Without a port term, ping gets -1, TCP ping gets 80 and pvserver gets the default
            // PingView server port. Type matching ignores case, since "TCPPing" here and "tcpping"
            // elsewhere both work.
            Assert.Equal(-1, Package("type=ping&host=h").Port);
            Assert.Equal(80, Package("type=TCPPing&host=h").Port);
            Assert.Equal(ERequestType.TCPPing, Package("type=TCPPing&host=h").Type);
            Assert.Equal(ProxiedRequest.DefaultPingViewServerPort, Package("type=pvserver&host=h&pw=p").Port);
            // pvserver without pw is invalid, and so is a ping without host.
            Assert.False(Package("type=pvserver&host=h").IsValid);
            Assert.False(Package("type=ping&port=1").IsValid);

            Guid guid = Guid.NewGuid();
            // guid accepts the plain "D" form and the braced "B" form. Text that does not parse
            // yields Guid.Empty rather than an exception.
            Assert.Equal(guid, Package("type=pvserver&host=h&pw=p&guid=" + guid.ToString("D")).RemoteGuid);
            Assert.Equal(guid, Package("type=pvserver&host=h&pw=p&guid=" + guid.ToString("B")).RemoteGuid);
            Assert.Equal(Guid.Empty, Package("type=pvserver&host=h&pw=p&guid=junk").RemoteGuid);
        }

        /// <summary>
        /// Passes a null token to the base constructor so the generator has something to reject.
        /// </summary>
        private class NoTokenExtension : ProxyExtension
        {
            public NoTokenExtension() : base(null, false) { }
            public override void ProcessRequest(string sHost, int iPort) { }
        }

        [Fact]
        public void GeneratorRefusesExtensionWithoutToken()
        {
            // Assert.Throws passes only for exactly Exception, not a subclass.
            Exception exc = Assert.Throws<Exception>(() => new ProxyExtensionGenerator<NoTokenExtension>());
            Assert.Contains("missing token", exc.Message);
        }

        [Fact]
        public void HandlerTokensAreCaseInsensitive()
        {
            // Uses a handler without a server. A lookup by "XTest1" finds "xtest1", and an unknown
            // token returns null rather than throwing.
            PVHTTPExtensionHandler handler = new PVHTTPExtensionHandler();
            handler.LoadExtensions();
            Assert.Equal("xtest1", handler.GenerateExtension("XTest1").Token);
            Assert.Null(handler.GenerateExtension("xtest2"));
        }
    }
}
