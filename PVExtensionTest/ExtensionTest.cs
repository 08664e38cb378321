/*
 * A proxy extension whose request processing ignores the given host and port and sets fixed
 * loopback result values.
 */
using System.Net;
using PVHTTPExtensions;

namespace PVExtensionTest
{
  public class ExtensionTest : ProxyExtension
  {
    public ExtensionTest() : base("xtest1", false)
    {

    }

    public override void ProcessRequest(string sHost, int iPort)
    {
      
      ErrorMessage = "XTest1 successful";
      RoundTripInMilliseconds = 0;
      IPAddress = "127.0.0.1";
      Status = 0;
    }

  }
}
