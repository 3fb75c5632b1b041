// Stand-in for the maker's framework (namespace Telvovio.App.Server): not the real library, only the
// members the back end calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using Telvovio.App.Core;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.App.Server
{
    public sealed class GApplicationConfig
    {
        public bool LogRequests { get; set; }
        public bool LogResponses { get; set; }
    }

    public sealed class GApplicationHolder
    {
        public string ApplicationName { get; set; }
        public object Application { get; set; }
        public GApplicationConfig ApplicationConfig { get; set; }
    }

    public interface IGAppServerContext
    {
        IReadOnlyList<GApplicationHolder> ApplicationHolders { get; }
    }

    public sealed class GAppServerContext : IGAppServerContext
    {
        public GAppServerContext(params GApplicationHolder[] applicationHolders)
        {
            ApplicationHolders = applicationHolders;
        }

        public IReadOnlyList<GApplicationHolder> ApplicationHolders { get; }
    }

    /// <summary>Base of a request handler: knows the transport protocol from the content type,
    /// times the request and closes the log scopes pushed while it ran.</summary>
    public abstract class GAppServerAbstractHandler
    {
        private readonly IGHttpContextAdapter Adapter;
        private readonly IGHandlerRequest Request;
        private readonly Stopwatch Stopwatch = Stopwatch.StartNew();

        protected GAppServerAbstractHandler(IGHttpContextAdapter adapter, IGHandlerRequest request)
        {
            Adapter = adapter;
            Request = request;
            string contentType = adapter.GetMetadata(HttpMetadata.ContentType) ?? string.Empty;
            Protocol = contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) ? Protocols.MultipartOutputStreaming : Protocols.Json;
        }

        public Protocols Protocol { get; }

        public string RequestID => Request.RequestID;

        public double TotalSeconds => Stopwatch.Elapsed.TotalSeconds;

        protected Stack<IDisposable> LogScopeContexts { get; } = new Stack<IDisposable>();

        public void HandleRequest()
        {
            try
            {
                IGHandlerRequest request = Request;
                ProcessRequest(Adapter, ref request);
            }
            finally
            {
                while (LogScopeContexts.Count > 0)
                {
                    LogScopeContexts.Pop().Dispose();
                }
            }
        }

        protected abstract void ProcessRequest(IGHttpContextAdapter adapter, ref IGHandlerRequest request);
    }

    public sealed class GStreamedFileResult
    {
        public Protocols Protocol { get; set; }
        public GTransportStreams FormData { get; set; }
        public string[] StreamNames { get; set; }
    }

    /// <summary>Reads a multipart body: part "request" is the JSON call, the other parts are input files.</summary>
    public sealed class GStreamedFileProcessor
    {
        private readonly string ApplicationName;
        private readonly string RequestID;

        public GStreamedFileProcessor(string applicationName, string requestID)
        {
            ApplicationName = applicationName;
            RequestID = requestID;
        }

        public GStreamedFileResult ParseStream(Stream inputStream)
        {
            var body = new MemoryStream();
            inputStream.CopyTo(body);
            body.Position = 0;

            // The body opens with the delimiter line "--boundary".
            string firstLine = new StreamReader(body, Encoding.ASCII).ReadLine() ?? string.Empty;
            if (!firstLine.StartsWith("--", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"[{ApplicationName}] [{RequestID}] request body is not multipart");
            }

            body.Position = 0;
            var reader = new MultipartReader(firstLine.Substring(2).Trim(), body);
            var parts = new List<GTransportStream>();
            MultipartSection section;
            while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null)
            {
                ContentDispositionHeaderValue disposition = section.GetContentDispositionHeader();
                var content = new MemoryStream();
                section.Body.CopyTo(content);
                parts.Add(new GTransportStream(disposition?.Name.Value ?? $"part{parts.Count}", content.ToArray()));
            }

            return new GStreamedFileResult
            {
                Protocol = Protocols.Json,
                FormData = GTransportStreams.Create(ApplicationName, RequestID, parts),
                StreamNames = parts.Select(p => p.ShortName).Where(name => name != "request").ToArray(),
            };
        }
    }

    /// <summary>Writes a call's request and response texts where the archive database looks for them.</summary>
    public static class GFileArchiver
    {
        private static IGSystemConfiguration SystemConfiguration => GComponentCatalog.Mediate<IGSystemConfiguration>();

        public static void StoreRequestResponseFiles(GApplicationHolder applicationHolder, IGHttpContextAdapter adapter, IGHandlerRequest request,
            GAppServerAbstractHandler handler, InvokeMethodOutput output, string module)
        {
            string folder = Path.Combine(SystemConfiguration.GetSystemParameter("Archive-path", string.Empty), module);
            string prefix = $"{SystemConfiguration.GetSystemParameter("Profile", string.Empty)}.";
            string suffix = $"-{request.RequestID}-{DateTime.Now:yyyyMMddHHmmssffffff}.json";

            if (applicationHolder.ApplicationConfig.LogRequests)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, prefix + "Request" + suffix), output.TextRequest);
            }

            if (applicationHolder.ApplicationConfig.LogResponses)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, prefix + "Response" + suffix), output.TextResponse);
            }
        }
    }

    /// <summary>NLog target that keeps each formatted event in the registered message storage.</summary>
    public abstract class GAppMemoryTarget : TargetWithLayout
    {
        protected abstract string FormatMessage(LogEventInfo logEvent);

        protected override void Write(LogEventInfo logEvent)
        {
            GComponentCatalog.Mediate<IGAppMessageStorage>().Store(FormatMessage(logEvent));
        }
    }

    public static class GAibJsonSettings
    {
        public static readonly JsonSerializerSettings AibJsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Local,
        };
    }

    /// <summary>The interface an app logic is called through and the class that implements it.</summary>
    public sealed class GAppLogicMetaInfo
    {
        public Type InterfaceType { get; set; }
        public Type ImplementationType { get; set; }
    }

    /// <summary>Creates app logics by the interface they implement and post-processes them.</summary>
    public sealed class GAppLogicFactory
    {
        private readonly IGAppLogicPostProcessor PostProcessor;

        private GAppLogicFactory(IGAppLogicPostProcessor postProcessor)
        {
            PostProcessor = postProcessor;
        }

        public static GAppLogicFactory CreateAIB(IGAppLogicPostProcessor postProcessor) => new GAppLogicFactory(postProcessor);

        public GAppLogicMetaInfo ResolveInterfaceType(string interfaceType)
        {
            Type type = Type.GetType(interfaceType, true);
            if (!type.IsInterface)
            {
                throw new ArgumentException($"{interfaceType} is not an interface", nameof(interfaceType));
            }

            Type implementation = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => LoadableTypes(assembly))
                .FirstOrDefault(t => t.IsClass && !t.IsAbstract && type.IsAssignableFrom(t))
                ?? throw new ArgumentException($"No app logic implements {interfaceType}", nameof(interfaceType));

            return new GAppLogicMetaInfo { InterfaceType = type, ImplementationType = implementation };
        }

        public object Create(GAppLogicMetaInfo metaInfo) => PostProcessor.PostProcess(Activator.CreateInstance(metaInfo.ImplementationType));

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }

    /// <summary>Gets or sets the Streams property of an object, when it has one.</summary>
    public sealed class GStreamsWrapper
    {
        private readonly object Target;
        private readonly PropertyInfo Property;

        internal GStreamsWrapper(object target)
        {
            Target = target;
            Property = target?.GetType().GetProperty("Streams", typeof(GTransportStreams));
        }

        public GTransportStreams Streams
        {
            get => Property?.GetValue(Target) as GTransportStreams;
            set
            {
                if (Property?.CanWrite == true)
                {
                    Property.SetValue(Target, value);
                }
            }
        }
    }

    public static class GStreamsWrapperExtensions
    {
        public static GStreamsWrapper Wrap(this object target) => new GStreamsWrapper(target);
    }
}
