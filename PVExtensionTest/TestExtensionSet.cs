/*
 * An extension set whose constructor adds a ProxyExtensionGenerator typed to ExtensionTest to
 * itself.
 */
using PVHTTPExtensions;

namespace PVExtensionTest
{
    public class TestExtensionSet : ProxyExtensionSet
    {
      public TestExtensionSet()
        {
            ProxyExtensionGenerator<ExtensionTest> gen = new ProxyExtensionGenerator<ExtensionTest>();
            Add(gen);
        }
    }
}
