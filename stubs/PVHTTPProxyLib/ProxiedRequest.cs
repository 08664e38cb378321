// Stand-in for PVHTTPProxyLib (an outside library that can't be had): the request types and the
// default PingView server port that PVHTTPWebServer reads.
namespace PVHTTPProxyLib
{
    public enum ERequestType
    {
        None,
        ICMPPing,
        TCPPing,
        PVPing,
        ProxyExtension
    }

    public static class ProxiedRequest
    {
        public const int DefaultPingViewServerPort = 8881;
    }
}
