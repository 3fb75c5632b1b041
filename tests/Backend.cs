/*
 * Test harness for the back end. Start derives a web.config from the one beside the test assembly,
 * with features overridden, into a new temporary base folder, copies NLog.config there and
 * registers the back end on it. Call packs one multipart request and passes it to
 * Program.HandleRequest; Body reads back what was written to the response. Create and CallContext
 * build app logic as a call would. BaseFolder is static and is replaced by every Start, which is
 * why the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Telvovio.App.Interface;
using Telvovio.App.Server;
using Telvovio.General;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvovio.Aib.Server.Tests
{
    /// <summary>Starts the back end's registration over a web.config of its own and sends it calls.</summary>
    internal static class Backend
    {
        /// <summary>
        /// Set by each Start to a new folder; folders from earlier starts are left behind and never
        /// reused.
        /// </summary>
        public static string BaseFolder { get; private set; }

        public static string LogFolder => Path.Combine(BaseFolder, "log");

        /// <summary>Registers the back end with web.config features replaced by the given ones; returns LogFolder.</summary>
        public static string Start(params (string Name, string Value)[] features)
        {
            // "N" formats the GUID as 32 hex digits with no hyphens.
            BaseFolder = Path.Combine(Path.GetTempPath(), "aib-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(LogFolder);
            XDocument webConfig = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "web.config"));
            XElement section = webConfig.Root.Element("telvovio.aib.server");
            // LogFolder is applied first, so a "LogFolder" in the arguments replaces it: every
            // name removes existing feature elements before adding its own.
            foreach ((string name, string value) in features.Prepend(("LogFolder", LogFolder)))
            {
                if (name.Contains('/'))
                {
                    // an element path under the section, such as aibSettings/exportutility/Name
                    XElement element = section;
                    foreach (string part in name.Split('/'))
                    {
                        // Missing elements on the path are created; when one exists, the first
                        // element with that name is reused.
                        if (element.Element(part) == null) element.Add(new XElement(part));
                        element = element.Element(part);
                    }

                    element.Value = value;
                    continue;
                }

                // All features with this name are removed. AddFirst then puts the new one at the
                // start of the section, so features end up in reverse argument order.
                section.Elements("feature").Where(f => (string)f.Attribute("name") == name).Remove();
                section.AddFirst(new XElement("feature", new XAttribute("name", name), new XAttribute("value", value)));
            }

            webConfig.Save(Path.Combine(BaseFolder, "web.config"));
            // File.Copy throws if the target exists; here the folder is always new.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "NLog.config"), Path.Combine(BaseFolder, "NLog.config"));
            Program.RegisterComponents(BaseFolder);
            return LogFolder;
        }

        public static HttpContext NewContext(string tenant = null, string referer = null, string requestId = null)
        {
            var context = new DefaultHttpContext();
            // Replaces the default response body with a MemoryStream, so Body can cast it and read
            // it back.
            context.Response.Body = new MemoryStream();
            if (tenant != null) context.Request.Headers["x-telvovio-tenant"] = tenant;
            if (referer != null) context.Request.Headers.Referer = referer;
            if (requestId != null) context.Request.Headers["x-telvovio-id"] = requestId;
            return context;
        }

        /// <summary>Posts one multipart AIB call through the start's request handling.</summary>
        public static HttpContext Call(Type connector, string method, object argument, string tenant = null, string referer = null, string requestId = null, string[] secrets = null)
        {
            // The first entry in inargs is the argument as JSON; when secrets are given, a second
            // entry holds them as a JSON array.
            var inargs = new[] { Newtonsoft.Json.JsonConvert.SerializeObject(argument) };
            if (secrets != null) inargs = inargs.Append(Newtonsoft.Json.JsonConvert.SerializeObject(secrets)).ToArray();
            // The type is the connector interface's assembly-qualified name; faze is a fixed
            // value.
            string call = Newtonsoft.Json.JsonConvert.SerializeObject(new { type = connector.AssemblyQualifiedName, name = method, faze = "---", inargs });
            // A single form part named "request"; the content is disposed when the method returns,
            // after the handling has run.
            using var content = new MultipartFormDataContent { { new StringContent(call), "request" } };
            HttpContext context = NewContext(tenant, referer, requestId);
            // The content type carries the multipart boundary, which is needed to split the body
            // into parts.
            context.Request.ContentType = content.Headers.ContentType.ToString();
            context.Request.Body = content.ReadAsStream();
            Program.HandleRequest(context);
            return context;
        }

        /// <summary>
        /// The cast throws if Response.Body is no longer the MemoryStream that NewContext set.
        /// </summary>
        public static string Body(HttpContext context) => Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray());

        /// <summary>Creates an app logic as the method invoker does, for a call of the given tenant.</summary>
        public static T Create<T>(IAibCallContext context)
        {
            // The post processor is bound to the given context; the interface is resolved from its
            // assembly-qualified name.
            GAppLogicFactory factory = GAppLogicFactory.CreateAIB(new AibAppLogicPostProcessor(context));
            return (T)factory.Create(factory.ResolveInterfaceType(typeof(T).AssemblyQualifiedName));
        }

        public static IAibCallContext CallContext(string tenant = null) => new AibCallContext(new Telvovio.General.ApplicationInterface.GHttpContextAdapter(NewContext(tenant)));

        public static string ReadUnicode(string path)
        {
            // FileShare.ReadWrite allows reading a file that is still open for writing elsewhere;
            // the text is decoded as UTF-16 (Encoding.Unicode).
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream, Encoding.Unicode).ReadToEnd();
        }
    }

    public sealed class EchoRequest
    {
        public string Text { get; set; }
        public bool Fail { get; set; }
    }

    /// <summary>A connector of the export utility module, which the back end runs without a licence.</summary>
    [AibModule(AibModules.ExportUtility, 99, 1)]
    public interface ITestExportConnector
    {
        EchoRequest Echo(EchoRequest request);
    }

    public sealed class TestExportConnector : ITestExportConnector, IGConfigurable
    {
        /// <summary>
        /// Static, so tests can inspect the secrets after a call. Configure sets it only when it
        /// gets an ImmutableArray of secrets; any other dependency leaves it unchanged.
        /// </summary>
        public static ImmutableArray<ISecret> Secrets;

        public void Configure(object dependency)
        {
            if (dependency is ImmutableArray<ISecret> secrets) Secrets = secrets;
        }

        /// <summary>
        /// With Fail set, it throws "echo failed", the text the LoadLogs test looks for; otherwise
        /// it returns the same request object.
        /// </summary>
        public EchoRequest Echo(EchoRequest request) => request.Fail ? throw new InvalidOperationException("echo failed") : request;
    }
}
