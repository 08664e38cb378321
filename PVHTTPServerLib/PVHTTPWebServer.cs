/*
 * Runs a small HTTP server that answers query-string requests with XML documents: an ICMP ping, a
 * timed TCP connect, a PingView server collection query, or a dynamically loaded extension chosen
 * by its type token. Start builds a fresh WebServer and subscribes handleIncomingRequest, which
 * forwards every request to the virtual IncomingRequest. IncomingRequest parses the query into a
 * RequestPackage, checks the proxy password and dispatches to one handler. Each handler builds its
 * reply with CreateResponseRoot and writes it through SendResponse, which compresses it when
 * CompressResponses is set. Failures outside a handler become a plain-text 500 reply, and each
 * logged outcome raises RequestProcessed only after the response is closed.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;


using GWUtilities.Net;
using PingView;
using PVHTTPProxyLib;
using PVHTTPExtensions;

namespace PVHTTPServerLib
{
    /// <summary>
    /// Encapsulation of the web server and XML reply sending.
    /// This is configured to serve all requests to / and send back 
    /// response documents in XML.  It helps in PingView client
    /// mode to proxy user requests out to the internet if connected
    /// PingView instance permits it.
    /// </summary>
    public class PVHTTPWebServer : IDisposable
    {
        /// <summary>
        /// Public mirror of WebServer.State for callers; the State getter below never produces
        /// Idle.
        /// </summary>
        public enum ERunState
        {
            None,
            Starting,
            Running,
            Stopping,
            Stopped,
            Idle,
            Fail
        };

        /// <summary>
        /// This is the default reservation on a server which uses localhost
        /// for the optional proxy mode server.  It will require administrator
        /// privileges in Windows 7 in order to work properly, since it 
        /// must reserve a URL in the system HTTP.SYS driver.
        /// </summary>
        public static string DefaultHostPrefix
        {
            get
            {
                // The "+" wildcard in an HTTP.SYS prefix binds every host name on the port, which
                // is why the summary above calls for elevated rights to reserve it.
                return String.Format("http://+:{0}/", PVHelperDefaults.DefaultProxyServerPort);
            }
        }

        /// <summary>
        /// This is the database of available request generating extensions. These permit
        /// the remote handling of pings or other processing/functionality in this server instance.
        /// </summary>
        protected PVHTTPExtensionHandler    extensionHandler    = null;

        #region Class Properties
        /// <summary>
        /// HTTP Server host prefix reservation (usually from DefaultHostPrefix)
        /// </summary>
        public string   HostPrefix      { get; protected set; }

        /// <summary>
        /// The password this server will accept XML requests for...
        /// </summary>
        public string   Password        { get; protected set; }

        /// <summary>
        /// Put the exception assigned here if the server throws during listening...
        /// </summary>
        public Exception ServerError    { get; set; }

        /// <summary>
        /// Extension handler and database providing accessor...
        /// </summary>
        public PVHTTPExtensionHandler   Extensions
        {
            get
            {
                return extensionHandler;
            }
        }

        #endregion

        /// <summary>
        /// This event is generated when the server receives any request
        /// and may be used to drive logging or other processing in
        /// an application.
        /// </summary>
        public event EventHandler<LoggingEvent> RequestProcessed;

        /// <summary>
        /// Access to the current state of the internal web server object
        /// </summary>
        public ERunState State
        {
            get
            {
                ERunState   enRetVal    = ERunState.None;

                // With no server yet, or for any WebServer state not matched below, the getter
                // reports None; WebServer.State.Failed is reported as Fail.
                if (wbsrv != null)
                {
                    switch (wbsrv.RunState)
                    {
                        case WebServer.State.Starting:
                            enRetVal = ERunState.Starting;
                            break;

                        case WebServer.State.Running:
                            enRetVal = ERunState.Running;
                            break;

                        case WebServer.State.Stopping:
                            enRetVal = ERunState.Stopping;
                            break;

                        case WebServer.State.Stopped:
                            enRetVal = ERunState.Stopped;
                            break;

                        case WebServer.State.Failed:
                            enRetVal = ERunState.Fail;
                            break;
                    }
                }
                return enRetVal;
            }
        }

        /// <summary>
        /// Used to configure the server to compress XML responses
        /// </summary>
        public bool CompressResponses   { get; set; }

        /// <summary>
        /// Object which provides an HTTP server
        /// </summary>
        protected WebServer             wbsrv       = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sHostPrefix">URL reservation string: http://+:80/ is typical in HTTP.SYS context</param>
        /// <param name="bLoadExtensions">True to load dynamic extensions from the base directory</param>
        /// <param name="sPassword">Optional password to restrict incoming queries</param>
        public PVHTTPWebServer( String sHostPrefix, bool bLoadExtensions, String sPassword = null )
        {
            // Compression is off unless a caller sets CompressResponses after construction.
            CompressResponses   = false;
            HostPrefix          = sHostPrefix;

            // A null or empty prefix falls back to DefaultHostPrefix, so HostPrefix is never empty
            // after construction.
            if (String.IsNullOrEmpty(HostPrefix))
                HostPrefix      = DefaultHostPrefix;

            Password                = sPassword;
            // The handler always exists, even when extensions are not loaded; it is then just
            // empty, so every extension lookup misses.
            extensionHandler        = new PVHTTPExtensionHandler();

            // Loading happens once, here; any load errors end up in Extensions.LoadingMessage
            // rather than being thrown.
            if (bLoadExtensions)
                extensionHandler.LoadExtensions();

        }

        #region Basic Operations
        /// <summary>
        /// Start the web server listening on the configured host prefix (assumes an appropriate reservation has been done in HTTP.SYS)
        /// </summary>
        public void Start()
        {
            // Start does nothing while an existing server is in any state other than Stopped,
            // including Starting, Running and Failed; only a stopped or absent server is replaced.
            if (wbsrv != null && wbsrv.RunState != WebServer.State.Stopped )
            {
                return;
            }

            //  Otherwise replace the old one...
            ServerError         = null;
            // Both handlers are attached before wbsrv.Start, so requests and errors raised as soon
            // as listening begins are not missed.
            wbsrv               = new WebServer(HostPrefix);
            wbsrv.IncomingRequest += handleIncomingRequest;
            wbsrv.ServerException += wbsrv_ServerException;
            wbsrv.Start();

            return;
        }

        /// <summary>
        /// Records the listener's base exception for callers to poll via ServerError; Start clears
        /// it to null before each new server.
        /// </summary>
        void wbsrv_ServerException(object sender, HttpServerError e)
        {
            ServerError   = e.BaseException;
        }

        /// <summary>
        /// Stop the web server
        /// </summary>
        public void Stop()
        {
            // Stop is a no-op when there is no server or it is already stopping or stopped, so it
            // can be called repeatedly.
            if (wbsrv == null || wbsrv.RunState == WebServer.State.Stopping || wbsrv.RunState == WebServer.State.Stopped)
            {
                return;
            }

            wbsrv.Stop();

            return;
        }

        /// <summary>
        /// Returns an object that generates the extension token string
        /// this will lock the instance
        /// </summary>
        /// <param name="sToken"></param>
        /// <returns></returns>
        private ProxyExtension GetExtension(String sToken)
        {
            // Locking the instance serialises extension generation across concurrently handled
            // requests; the token is lowercased in GenerateExtension, so lookups ignore case.
            lock (this)
            {
                // An empty or null token (for example a query with no "type" key) returns null
                // without touching the dictionary.
                if (String.IsNullOrEmpty(sToken))
                    return null;

                return extensionHandler.GenerateExtension(sToken);
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// The indirection lets a subclass replace request handling by overriding IncomingRequest.
        /// </summary>
        private void handleIncomingRequest(object sender, HttpRequestEventArgs e)
        {
            this.IncomingRequest(sender, e);
        }

        #endregion

        /// <summary>
        /// Both missing or empty counts as a match. If only one side is missing, the check fails: a
        /// server with no password rejects a request that supplies pxypw=abc. Otherwise the
        /// comparison is exact and case-sensitive.
        /// </summary>
        protected bool CheckPassword( String sPass1, String sPass2 )
        {
            if (String.IsNullOrEmpty(sPass1) && String.IsNullOrEmpty(sPass2))
                return true;

            if (String.IsNullOrEmpty(sPass1) || String.IsNullOrEmpty(sPass2))
                return false;

            return sPass1 == sPass2;
        }

        /// <summary>
        /// sError and sLog together decide the reply. If a handler succeeded, it has already
        /// written an XML body and only sLog is set. If sError is set, a plain-text 500 body is
        /// written below. Both stay null only when a valid request's type matches no case in the
        /// switch.
        /// </summary>
        protected virtual void IncomingRequest(object sender, GWUtilities.Net.HttpRequestEventArgs e)
        {
            String                  sLog    = null;
            String                  sError  = null;
            var                     response    = e.RequestContext.Response;
            var                     request     = e.RequestContext.Request;

            try
            {
                // A package is valid only for the three built-in types with a host present.
                // Anything else, including a pvserver request without its "pw" value, takes the
                // extension path below.
                RequestPackage      rpkg    = new RequestPackage(request.QueryString);

                if (rpkg.IsValid)
                {
                    // The password is checked only after the type is known, so an unknown type
                    // reports a bad query instead of a bad password.
                    if (!CheckPassword( Password, rpkg.ProxyPassword))
                    {
                        sError          = "Invalid or missing proxy password in request";
                    }
                    else
                    {
                        // Each handler writes its own XML reply with status 200, even when the
                        // ping itself failed; failure details travel inside the document.
                        switch (rpkg.Type)
                        {
                            case ERequestType.PVPing:
                                queryPingViewServer(response, rpkg);
                                sLog    = String.Format("PVServer request success: {0}", rpkg.ToString());
                                break;

                            case ERequestType.ICMPPing:
                                pingServerICMP(response, rpkg);
                                sLog    = String.Format("Ping request success: {0}", rpkg.ToString());
                                break;

                            case ERequestType.TCPPing:
                                pingServerTCP(response, rpkg);
                                sLog    = String.Format("TCP Ping request success: {0}", rpkg.ToString());
                                break;
                        }
                    }
                }
                else
                {
                    //  We may be able to process this as an extension...
                    ProxyExtension  proxExt = GetExtension(rpkg.TypeString);

                    // An invalid package is tried as an extension token, using the lowercased type
                    // value. For example, "type=pvserver" with no "pw" is looked up as an
                    // extension named "pvserver" and usually ends here.
                    if (proxExt == null)
                    {
                        sError      = "Invalid query terms/request type";
                    }
                    else if (!CheckPassword( Password, rpkg.ProxyPassword))
                    {
                        sError      = "Invalid or missing proxy password in request";
                    }
                    else
                    {
                        // Marking the type as ProxyExtension makes CreateResponseRoot report the
                        // raw token and include the port attribute.
                        rpkg.Type   = ERequestType.ProxyExtension;
                        processExtensionRequest( response, rpkg, proxExt );
                        sLog    = String.Format("Extension request '{0}' success: {1}", proxExt.Token,  rpkg.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                // Catches failures from parsing and from handlers, such as invalid XML from a
                // PingView server, and turns them into a 500 reply.
                sError      = String.Format( "Unexpected error: {0}", exc.Message );
            }

            // The error reply is the full log line, including the caller's address, encoded as
            // UTF-8 text with status 500 and no content type.
            if (sError != null)
            {
                sLog                = String.Format("From {0} ERROR: {1}", request.RemoteEndPoint.Address.ToString(), sError);

                var buffer = System.Text.Encoding.UTF8.GetBytes(sLog);
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.OutputStream.Write(buffer, 0, buffer.Count());
            }
            else if (sLog != null)
            {
                // Successful log lines get the same caller-address prefix as error lines.
                sLog                = String.Format("From {0}: {1}", request.RemoteEndPoint.Address, sLog);
            }

            // Every path flushes and closes here, so handlers must write their body but never
            // close the response themselves.
            response.OutputStream.Flush();
            response.Close();

            // The event is raised after the client already has its reply, so slow subscribers do
            // not delay the response.
            if (sLog != null)
                RaiseRequestProcessedEvent(sLog);
        }

        protected void RaiseRequestProcessedEvent(String sLog)
        {
            // Without subscribers, nothing is allocated and the log text is dropped.
            if (RequestProcessed != null)
            {
                LoggingEvent    evt = new LoggingEvent(sLog);
                RequestProcessed(this, evt);
            }
        }

        #region Request Processing
        /// <summary>
        /// Builds the shared root of every XML reply, carrying the type, the current local time and
        /// the requested host. Built-in types report the enum name (tcpping becomes "TCPPing"),
        /// while extensions report their lowercased token. ICMP replies carry no port, since ICMP
        /// has none.
        /// </summary>
        protected XDocument CreateResponseRoot(RequestPackage rpkg)
        {
            XElement    xeRoot  = new XElement(PVHttpParser.NodeNameRoot);

            XDeclaration            xdeclHeader = new XDeclaration("1.0", "utf-8", "yes");
            XDocument               xdocResponse    = new XDocument( xdeclHeader, xeRoot);
            String                  sPingType   =  rpkg.Type == ERequestType.ProxyExtension ? rpkg.TypeString : rpkg.Type.ToString();

            //  We create all the attributes we need for all types of responses...

            xeRoot.Add(new XAttribute(  PVHttpParser.AttrPingType,      sPingType),
                        new XAttribute( PVHttpParser.AttrDateTime,      DateTime.Now ),
                        new XAttribute( PVHttpParser.AttrHost,          rpkg.Hostname )
                        );

            switch (rpkg.Type)
            {
                case ERequestType.TCPPing:
                case ERequestType.PVPing:
                case ERequestType.ProxyExtension:
                    xeRoot.Add(new XAttribute(PVHttpParser.AttrPort,        rpkg.Port));
                    break;
            }

            return xdocResponse;
        }

        /// <summary>
        /// The single place that picks plain or gzip output, based on CompressResponses.
        /// </summary>
        protected void SendResponse( HttpListenerResponse response, XDocument xdocResponse, int iHttpStatusCode )
        {
            if (CompressResponses)
                SendResponseGzip(response, xdocResponse, iHttpStatusCode);
            else
                SendResponseUncompressed(response, xdocResponse, iHttpStatusCode);
        }

        /// <summary>
        /// Unlike the gzip path, this sets no Content-Length, leaving the body length to the
        /// response's own handling.
        /// </summary>
        protected void SendResponseUncompressed(HttpListenerResponse response, XDocument xdocResponse, int iHttpStatusCode)
        {
            String  sResponse   = xdocResponse.ToString(SaveOptions.None);

            response.ContentType    = "text/xml";
            var buffer              = System.Text.Encoding.UTF8.GetBytes(sResponse);

            response.StatusCode     = iHttpStatusCode;
            response.OutputStream.Write(buffer, 0, buffer.Count());

            return;
        }

        /// <summary>
        /// Serialises the document and gzips it in memory, so Content-Length can be set to the
        /// compressed size before anything is written.
        /// </summary>
        protected void SendResponseGzip(HttpListenerResponse response, XDocument xdocResponse, int iHttpStatusCode)
        {
            String      sResponse       = xdocResponse.ToString(SaveOptions.None);
            var         buffer          = System.Text.Encoding.UTF8.GetBytes(sResponse);


            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives disposal of the GZipStream.
                // Disposing the zip first flushes the final gzip block, so ToArray below returns a
                // complete stream.
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    zip.Write(buffer, 0, buffer.Length);
                }

                buffer      = ms.ToArray();
            }

            // Content-Encoding tells clients to inflate the body back into the same UTF-8 XML the
            // uncompressed path sends.
            response.AddHeader( "Content-Encoding", "gzip" );
            response.ContentLength64    = buffer.Length;
            response.ContentType        = "text/xml";
            response.StatusCode         = iHttpStatusCode;
            response.OutputStream.Write(buffer, 0, buffer.Length);

            return;
        }

        /// <summary>
        /// Runs the extension against the requested host and port. Its ErrorMessage, or the message
        /// of any exception it throws, becomes the error attribute. The round trip, address and
        /// status are still read from the extension after a failure, and the reply is always 200.
        /// </summary>
        protected void processExtensionRequest(HttpListenerResponse response, RequestPackage rpkg, ProxyExtension pex )
        {
            String      sError          = null;

            try
            {
                pex.ProcessRequest(rpkg.Hostname, rpkg.Port);
                sError          = pex.ErrorMessage;
            }
            catch (Exception exc)
            {
                sError          = exc.Message;
            }
            
            XDocument   xdocResponse    = CreateResponseRoot(rpkg);
            XElement    xRoot           = xdocResponse.Root;

            //  Leaving an extension layer to add response details?
            XElement    xeExtensionAttrs = new XElement(PVHttpParser.NodeNameNested);

            // The nested element holds the per-probe results, with the same attribute names the
            // built-in pings use, so clients can read every reply type alike.
            xeExtensionAttrs.Add( new XAttribute(PVHttpParser.AttrRoundTrip,  pex.RoundTripInMilliseconds),
                                  new XAttribute(PVHttpParser.AttrIPAddress,  pex.IPAddress),
                                  new XAttribute(PVHttpParser.AttrStatus,     pex.Status)
                );

            if (sError != null)
                xeExtensionAttrs.Add( new XAttribute( PVHttpParser.AttrErrorMessage, sError ) );

            xRoot.Add(xeExtensionAttrs);

            SendResponse(response, xdocResponse, (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Sends one echo with TTL 128, the don't-fragment flag set, a 2000 ms timeout and an ASCII
        /// payload. A reply that is not Success keeps the real status but reports address Any and
        /// round trip -1.
        /// </summary>
        protected void pingServerICMP(HttpListenerResponse response, RequestPackage rpkg)
        {
            IPAddress           ipAddr      = IPAddress.Any;
            long                lRTT        = -1;
            IPStatus            status      = IPStatus.DestinationHostUnreachable;
            String              sErrorMsg   = null;

            try
            {
                using (Ping ping = new Ping())
                {
                    PingOptions opts    = new PingOptions( 128, true );
                    String      sInput  = "PingView Echo";
                    Byte[]      arrData = System.Text.Encoding.ASCII.GetBytes(sInput);

                    PingReply pingReply = ping.Send( rpkg.Hostname, 2000, arrData, opts);

                    status              = pingReply.Status;

                    if (status == IPStatus.Success)
                    {
                        ipAddr  = pingReply.Address;
                        lRTT    = pingReply.RoundtripTime;
                    }
                }
            }
            catch (Exception exc)
            {
                // On an exception, the status is forced to unreachable, and only the inner
                // exception's message is reported. An exception without an inner one yields no
                // error attribute.
                status          =  IPStatus.DestinationHostUnreachable;
                if (exc.InnerException != null)
                    sErrorMsg   = exc.InnerException.Message;
            }

            XDocument               xdocResponse    = CreateResponseRoot(rpkg);
            XElement                xRoot           = xdocResponse.Root;

            //  Leaving an extension layer to add response details?
            XElement                xeExtensionAttrs = new XElement(PVHttpParser.NodeNameNested);

            // The status is written as the numeric IPStatus value, so success is 0 and clients
            // compare numbers, not names.
            xeExtensionAttrs.Add( new XAttribute(PVHttpParser.AttrRoundTrip, lRTT ),
                                  new XAttribute(PVHttpParser.AttrIPAddress, ipAddr),
                                  new XAttribute(PVHttpParser.AttrStatus, (int)status)
                );

            if (sErrorMsg != null)
                xeExtensionAttrs.Add( new XAttribute( PVHttpParser.AttrErrorMessage, sErrorMsg ) );

            xRoot.Add(xeExtensionAttrs);

            SendResponse(response, xdocResponse, (int)HttpStatusCode.OK);
        }

        /// <summary>
        /// Times a blocking TCP connect with wall-clock DateTime values. For example, a connect
        /// that starts at .100 s and completes at .145 s gives a round trip of 45. The client is
        /// always closed in finally, whether the connect succeeds or not.
        /// </summary>
        protected void pingServerTCP(HttpListenerResponse response, RequestPackage rpkg)
        {
            TcpClient           tcpClient       = new TcpClient();
            String              sIPAddress      = null;
            long                lRTT            = -1;
            IPStatus            status          = IPStatus.DestinationHostUnreachable;
            String              sErrorMsg       = null;

            //  Open port and do processing... close automatically...
            try
            {
                DateTime    dtStart     = DateTime.Now;

                tcpClient.Connect( rpkg.Hostname, rpkg.Port );

                if (tcpClient.Connected)
                {
                    DateTime    dtEnd       = DateTime.Now;
                    TimeSpan    ts          = dtEnd - dtStart;

                    // RemoteEndPoint.ToString includes the port, so this attribute reads
                    // "address:port" rather than a bare address.
                    sIPAddress              = tcpClient.Client.RemoteEndPoint.ToString();
                    lRTT                    = Convert.ToInt64(ts.TotalMilliseconds);
                    status                  = IPStatus.Success;
                }
            }
            catch (SocketException seExc)
            {
                sErrorMsg                   = String.Format("socket exception: {0}", seExc.Message);
            }
            catch (Exception exc)
            {
                sErrorMsg                   = exc.Message;
            }
            finally
            {
                tcpClient.Close();
            }
            
            XDocument           xdocResponse    = CreateResponseRoot(rpkg);
            XElement            xRoot           = xdocResponse.Root;
            XElement                xeExtensionAttrs = new XElement(PVHttpParser.NodeNameNested);

            xeExtensionAttrs.Add( new XAttribute(PVHttpParser.AttrStatus,        (int)status),
                                  new XAttribute(PVHttpParser.AttrRoundTrip,     lRTT)                               );

            // The address is omitted on failure, unlike the ICMP reply, which always carries one,
            // even if it is only Any.
            if (sIPAddress != null)
                xeExtensionAttrs.Add( new XAttribute( PVHttpParser.AttrIPAddress, sIPAddress ) );

            if (sErrorMsg != null)
                xeExtensionAttrs.Add( new XAttribute( PVHttpParser.AttrErrorMessage, sErrorMsg ) );

            xRoot.Add(xeExtensionAttrs);

            SendResponse(response, xdocResponse, (int)HttpStatusCode.OK);
        }


        /// <summary>
        /// Queries a PingView server for a ping collection and nests its XML in the reply. Host and
        /// password are trimmed; RequestPackage guarantees the password is non-empty for this type.
        /// When RequestCollection fails, its response text is the error. The round trip covers the
        /// whole query.
        /// </summary>
        protected void queryPingViewServer(HttpListenerResponse response, RequestPackage rpkg)
        {
            CollectionClient  pvclient = new CollectionClient(rpkg.Hostname.Trim(), rpkg.Password.Trim(), rpkg.Port);
            String              sError      = null;
            DateTime            dtLast      = DateTime.MinValue;
            IPAddress           ipAddr      = null;
            String              sResponse   = null;
            XDocument           xdocQuery   = null;
            XElement            xeQuery     = null;

            //  Query the remote server using a CollectionClient object:
            DateTime            dtQuery     = DateTime.Now;

            if (pvclient.RequestCollection(rpkg.RemoteGuid, out dtLast, out ipAddr, out sResponse ))
            {
                StringReader    srNodes     = new StringReader(sResponse);
                xdocQuery   = XDocument.Load(srNodes);
                xeQuery     = xdocQuery.Root;

                // A root with an unexpected name is still nested in the reply below, alongside the
                // error message.
                if (xeQuery.Name != PVHttpParser.NodeNameCollection)
                    sError  = "response XML not PingCollection";
            }
            else
            {
                sError      = sResponse;
            }

            TimeSpan    ts          = DateTime.Now - dtQuery;
            Int64       lRTT        = Convert.ToInt64(ts.TotalMilliseconds);

            XDocument               xdocResponse    = CreateResponseRoot(rpkg);
            XElement                xRoot           = xdocResponse.Root;

            //  Leaving an extension layer to add response details?
            XElement                xeExtensionAttrs = new XElement(PVHttpParser.NodeNameNested);

            // Status is a simple flag: 0 for success, 1000 for any error from the query or from
            // the XML check.
            int                     iStatus         = sError == null ? 0 : 1000;

            xeExtensionAttrs.Add( new XAttribute(PVHttpParser.AttrStatus, iStatus),
                                  new XAttribute(PVHttpParser.AttrRoundTrip, lRTT )
                                  );

            if (sError != null)
                xeExtensionAttrs.Add( new XAttribute( PVHttpParser.AttrErrorMessage, sError ) );

            xRoot.Add(xeExtensionAttrs);

            if( xeQuery != null )
                xRoot.Add(xeQuery);

            SendResponse(response, xdocResponse, (int)HttpStatusCode.OK);
        }
        #endregion

        #region IDisposable Pattern Methods
        /// <summary>
        /// Handlers are detached before disposal, and the field is cleared, so State reports None
        /// and a later Start creates a new server.
        /// </summary>
        public void Dispose()
        {
            //  Dispose of the internal web server object if present
            if (wbsrv != null)
            {
                wbsrv.IncomingRequest -= handleIncomingRequest;
                wbsrv.ServerException -= wbsrv_ServerException;
                wbsrv.Dispose();
                wbsrv                             = null;
            }
        }
        #endregion

        #region Public Types
        /// <summary>
        /// Collects the response context into an event object
        /// </summary>
        public class LoggingEvent : EventArgs
        {
            /// <summary>
            /// Holds the fully prefixed log line built in IncomingRequest.
            /// </summary>
            public string Text { get; set; }
            public LoggingEvent(string sText)
            {
                Text = sText;
            }
        }

        /// <summary>
        /// Packaging class which indicates the nature of the respons request.
        /// </summary>
        public class RequestPackage
        {
            /// <summary>
            /// DEPRECATED: No password here...
            /// </summary>
            public static String    DefaultProxyPassword
            {
                // Returning null means a request without "pxypw" carries no proxy password, which
                // passes only against a server with no password.
                get
                {
                    return null;
                }
            }
            /// <summary>
            /// Query keys and values: for example
            /// "?type=tcpping&amp;host=example.com&amp;port=443&amp;pxypw=secret". The "pw" and
            /// "guid" keys matter only for pvserver requests.
            /// </summary>
            public static String    QueryStringType
            {
                get
                {
                    return "type";
                }
            }
            public static String    QueryStringHost
            {
                get
                {
                    return "host";
                }
            }
            public static String    QueryStringPort
            {
                get
                {
                    return "port";
                }
            }
            public static String    QueryStringProxyPassword
            {
                get
                {
                    return "pxypw";
                }
            }
            public static String    QueryStringPVServerPassword
            {
                get
                {
                    return "pw";
                }
            }
            public static String    QueryStringGuid
            {
                get
                {
                    return "guid";
                }
            }
            public static String    QueryValuePing
            {
                get
                {
                    return "ping";
                }
            }
            public static String    QueryValueTCPPing
            {
                get
                {
                    return "tcpping";
                }
            }
            public static String    QueryValuePVPing
            {
                get
                {
                    return "pvserver";
                }
            }

            /// <summary>
            /// Assigned response path type
            /// </summary>
            public ERequestType     Type        { get; internal set; }
            /// <summary>
            /// The lowercased "type" value. It is kept even when it names no built-in type, so it
            /// can be used as the extension token.
            /// </summary>
            public String           TypeString  { get; private set; }

            /// <summary>
            /// Hostname assigned in query
            /// </summary>
            public String   Hostname    { get; private set; }

            /// <summary>
            /// Port assigned in query (or default for the request type)
            /// </summary>
            public int      Port        { get; private set; }

            /// <summary>
            /// Password assigned in query
            /// </summary>
            public String   Password    { get; private set; }

            /// <summary>
            /// Publicly settable, unlike the other parsed values.
            /// </summary>
            public String   ProxyPassword { get; set; }

            public Guid     RemoteGuid  { get; private set; }

            /// <summary>
            /// Extension requests are never valid here; IncomingRequest handles them on its invalid
            /// branch.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    return Type != ERequestType.None;
                }
            }

            /// <summary>
            /// Example: "Request type tcpping to example.com:443". The GUID in parentheses appears
            /// only for pvserver requests that carried a non-empty GUID.
            /// </summary>
            public override string ToString()
            {
                String  sGuid   = null;

                if (Type == ERequestType.PVPing)
                {
                    if (RemoteGuid != Guid.Empty)
                        sGuid   = String.Format( " ({0}) ", RemoteGuid );
                }

                return String.Format("Request type {0} to {1}:{2}{3}", TypeString, Hostname, Port, sGuid );
            }

            /// <summary>
            /// Every property is reset first, so an empty or missing query leaves Type None, Port
            /// -1 and TypeString null.
            /// </summary>
            public RequestPackage( NameValueCollection coll )
            {
                Port        = -1;
                Password    = ProxyPassword    = Hostname  = null;
                RemoteGuid  = Guid.Empty;
                Type        = ERequestType.None;

                if (coll == null || coll.Keys.Count == 0)
                    return;

                TypeString      = GetString( coll, QueryStringType, null );
                Hostname        = GetString( coll, QueryStringHost, null );

                // Returning here also skips reading "pxypw" and "port". A request with a type but
                // no host keeps its TypeString, but its proxy password stays null.
                if (String.IsNullOrEmpty(TypeString) || String.IsNullOrEmpty(Hostname))
                    return;

                ProxyPassword   = GetString( coll, QueryStringProxyPassword, DefaultProxyPassword );


                ERequestType    enType  = ERequestType.None;

                // The stored value is lowercased so extension lookups and log lines use one form.
                TypeString      = TypeString.ToLower();

                // Any type value outside these three leaves enType None, which later means an
                // extension lookup.
                if ( String.Compare( QueryValuePing, TypeString, true ) == 0 )
                    enType      = ERequestType.ICMPPing;
                else if (String.Compare( QueryValueTCPPing, TypeString, true ) == 0 )
                    enType      = ERequestType.TCPPing;
                else if (String.Compare( QueryValuePVPing, TypeString, true ) == 0 )
                    enType      = ERequestType.PVPing;

                Type            = enType;

                switch ( Type )
                {
                    // A pvserver request defaults to the PingView server port and needs a "pw"
                    // value. Without one it is demoted to None and treated as an unknown type.
                    case ERequestType.PVPing:
                        Port        = GetPort(coll, ProxiedRequest.DefaultPingViewServerPort);

                        String      sPVPassword = GetString(coll,  QueryStringPVServerPassword, null);

                        if (String.IsNullOrEmpty(sPVPassword))
                            Type    = ERequestType.None;
                        else
                            Password    = sPVPassword;

                        Guid        guidIn      = Guid.Empty;

                        // A GUID that is missing or does not parse leaves RemoteGuid empty, and
                        // the request stays valid.
                        if (GetGuid( coll, QueryStringGuid, out guidIn ))
                            RemoteGuid  = guidIn;
                        break;

                    case ERequestType.TCPPing:
                        // A TCP ping without a port targets port 80.
                        Port        = GetPort( coll, 80 );
                        break;

                    default:
                        // ICMP pings keep -1 unless a port is given; the port is unused for them,
                        // since the reply carries none.
                        Port        = GetPort(coll, -1);
                        break;
                }
            }
            /// <summary>
            /// A missing or non-numeric value gives the default. Parsed values are not
            /// range-checked, so "port=70000" or "port=-5" is returned as written.
            /// </summary>
            private static int GetPort(NameValueCollection coll, int iPortDefault)
            {
                String      s       = coll[QueryStringPort];
                int         i;

                if (!Int32.TryParse(s, out i))
                    i   = iPortDefault;

                return i;
            }

            /// <summary>
            /// An empty value is treated the same as a missing key and replaced by the default.
            /// </summary>
            private static string GetString(NameValueCollection coll, String sFind, String sDefault )
            {
                String      s       = coll[sFind];

                if (String.IsNullOrEmpty(s))
                    s = sDefault;

                return s;
            }

            /// <summary>
            /// Bare GUID text is wrapped in braces before parsing, so
            /// "0f8fad5b-d9cb-469f-a165-70867728950e" and the braced form both parse. A failed
            /// parse returns false with guidOut left empty.
            /// </summary>
            private static bool GetGuid( NameValueCollection coll, String sFind, out Guid guidOut )
            {
                guidOut     = Guid.Empty;
                String  s   = coll[sFind];

                if (String.IsNullOrEmpty(s))
                    return false;

                if (s[0] != '{')
                    s   = String.Format("{{{0}}}", s);

                return Guid.TryParse(s, out guidOut);
            }
        }

        #endregion


    }
}
