/*
 * Defines a base type for extensions that process a request against a host and port and expose a
 * token, status, timing, address and error text, plus generators that build fresh instances of one
 * concrete subclass. Each generator creates an exemplar at construction so Token can be read
 * without another instance. A set is a plain list of generators.
 */
using System;
using System.Collections.Generic;

namespace PVHTTPExtensions
{
  public abstract class ProxyExtension
  {
    public abstract void ProcessRequest(string sHost, int iPort);

    public string Token
    { get; protected set; }

    public bool PortRequired
    { get; protected set; }

    public string ErrorMessage
    { get; protected set; }

    public int RoundTripInMilliseconds
    { get; protected set; }

    public string IPAddress
    { get; protected set; }

    public int Status
    { get; protected set; }

    public ProxyExtension(string sToken, bool bPortRequired)
    {
      this.Token = sToken;
      this.PortRequired = bPortRequired;

      this.IPAddress = null;
      // These start at -1 and IPAddress at null; only subclasses can change them, since the
      // setters are protected.
      this.RoundTripInMilliseconds = -1;
      this.Status = -1;
    }
  }


  public abstract class ProxyExtensionGeneratorBase
  {
    public abstract ProxyExtension Generate();
    protected ProxyExtension Exemplar
    {
      get;
      set;
    }

    public string Token
    {
      get { return Exemplar.Token; }
    }

    protected ProxyExtensionGeneratorBase() {}
  }

  public class ProxyExtensionGenerator<TExtension>: ProxyExtensionGeneratorBase
    where TExtension: ProxyExtension, new()
  {
    public ProxyExtensionGenerator()
    {
      // Going through Generate means constructing a generator throws at once if the subclass
      // leaves Token empty.
      Exemplar = Generate();
    }

    public override ProxyExtension Generate()
    {
      // Locking on the type object serializes construction of every TExtension across all
      // generators of that type.
      lock (typeof(TExtension))
      {
        TExtension retval = new TExtension();
        if (string.IsNullOrEmpty(retval.Token))
          throw new Exception("ProxyExtensionGenerator error: missing token in subclass");
        return retval;
      }
    }
  }

  public class ProxyExtensionSet : List<ProxyExtensionGeneratorBase>
  {
  }
}
