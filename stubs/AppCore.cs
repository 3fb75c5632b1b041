// Stand-in for the maker's framework (namespace Telvovio.App.Core): not the real library, only the
// members the back end calls, written from those callers.
using System.Linq;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.App.Core
{
    public enum Protocols
    {
        Json,
        MultipartOutputStreaming,
    }

    /// <summary>One call as the client sends it: interface type, method name and JSON arguments.</summary>
    public class GAppServerTransportRequestBase
    {
        public string type;
        public string name;
        public object[] inargs;
    }

    public class GAibTransportRequest : GAppServerTransportRequestBase
    {
        public string faze;
    }

    public sealed class GAppServerTransportResponse
    {
        public object result;
        public System.Exception exc;
    }

    public sealed class InvokeMethodInput
    {
        public byte[] BinaryRequest { get; set; }
        public bool LogRequest { get; set; }
        public bool LogResponse { get; set; }
        public Protocols Protocol { get; set; }
    }

    /// <summary>A parsed multipart call: the part "request" is the JSON call, the others are input files.</summary>
    public sealed class InvokeMethodInput2
    {
        public InvokeMethodInput2(Protocols protocol, GTransportStreams files, string[] streamNames)
        {
            Protocol = protocol;
            Files = files;
            StreamNames = streamNames;
        }

        public Protocols Protocol { get; }
        public GTransportStreams Files { get; }
        public string[] StreamNames { get; }
        public byte[] BinaryRequest => Files["request"]?.ReadAllBytes();
    }

    public sealed class InvokeMethodOutput
    {
        public byte[] BinaryResponse { get; set; }
        public string MethodName { get; set; }
        public string TextRequest { get; set; }
        public string TextResponse { get; set; }
        public string ExceptionText { get; set; }
    }

    public sealed class ExtensionAttribute
    {
        public ExtensionAttribute(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }

        public static object Find(ExtensionAttribute[] attributes, string name) =>
            attributes?.FirstOrDefault(a => a.Name == name)?.Value;
    }

    public interface IMethodInvoker
    {
        InvokeMethodOutput InvokeMethod(InvokeMethodInput invokeMethodInput);
    }

    public interface IMethodInvoker2 : IMethodInvoker
    {
        object ExecuteExtension(string name, object argument);
    }

    public interface IApplication2
    {
        IMethodInvoker GetMethodInvoker2(params ExtensionAttribute[] attributes);
    }

    public sealed class GAppApplicationEvent
    {
    }
}
