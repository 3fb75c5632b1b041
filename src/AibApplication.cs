using Telvovio.App.Core;

namespace Telvovio.Aib.Server
{
    /// <summary>
    /// The AIB application of the app-server context: each call gets its own method invoker bound to
    /// the call context handed in as "RequestObject".
    /// </summary>
    public sealed class AibApplication : IApplication2
    {
        IMethodInvoker IApplication2.GetMethodInvoker2(params ExtensionAttribute[] attributes)
        {
            var aibCallContext = (IAibCallContext)ExtensionAttribute.Find(attributes, "RequestObject");
            return new AibMethodInvoker(aibCallContext, (context, exception) => AibMemoryTarget.FormatAibException(exception, context), attributes);
        }
    }
}
