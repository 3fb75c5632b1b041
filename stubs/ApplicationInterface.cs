// Stand-in for the maker's framework (namespace Telvovio.General.ApplicationInterface): not the real
// library, only the members the back end calls, written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Telvovio.App.Core;

namespace Telvovio.General.ApplicationInterface
{
    public interface IGTenant
    {
        string Lic { get; }
        string PT { get; }
        string Ico { get; }
        string Tenant { get; }
        string ResolvedTenant { get; }
    }

    public interface IGHandlerRequest
    {
        string RequestID { get; }
    }

    public enum HttpMetadata
    {
        Referer,
        UserHostAddress,
        ContentType,
    }

    public enum ResponseStatusCodes
    {
        Unauthorized = 401,
        InternalServerError = 500,
    }

    /// <summary>A response header (IsHeader) or a named response option.</summary>
    public sealed class AdapterOption
    {
        private AdapterOption(string name, object value, bool isHeader)
        {
            Name = name;
            Value = value;
            IsHeader = isHeader;
        }

        public string Name { get; }
        public object Value { get; }
        public bool IsHeader { get; }

        public static AdapterOption Header(string name, string value) => new AdapterOption(name, value, true);

        public static AdapterOption Option(string name, object value) => new AdapterOption(name, value, false);
    }

    public interface IGHttpContextAdapter
    {
        string GetRequestHeader(string name);
        string GetMetadata(HttpMetadata metadata);
        void SetResponseHeader(string name, string value);
        Stream GetInputStream();
        void WriteResponseWithContentType(string contentType, byte[] body, params AdapterOption[] options);
        void WriteResponseWithStreams(InvokeMethodOutput output, GTransportStreams streams, params AdapterOption[] options);
    }

    /// <summary>The adapter over an ASP.NET Core HttpContext.</summary>
    public sealed class GHttpContextAdapter : IGHttpContextAdapter
    {
        private readonly HttpContext Context;

        public GHttpContextAdapter(HttpContext context)
        {
            Context = context;
        }

        public string GetRequestHeader(string name) => Context.Request.Headers[name].FirstOrDefault();

        public string GetMetadata(HttpMetadata metadata)
        {
            switch (metadata)
            {
                case HttpMetadata.Referer:
                    return Context.Request.Headers.Referer.FirstOrDefault();
                case HttpMetadata.UserHostAddress:
                    return Context.Connection.RemoteIpAddress?.ToString();
                default:
                    return Context.Request.ContentType;
            }
        }

        public void SetResponseHeader(string name, string value) => Context.Response.Headers[name] = value;

        public Stream GetInputStream() => Context.Request.Body;

        public void WriteResponseWithContentType(string contentType, byte[] body, params AdapterOption[] options)
        {
            ApplyOptions(options);
            Context.Response.ContentType = contentType;
            Context.Response.Body.Write(body, 0, body.Length);
        }

        public void WriteResponseWithStreams(InvokeMethodOutput output, GTransportStreams streams, params AdapterOption[] options)
        {
            ApplyOptions(options);
            using (var content = new MultipartFormDataContent())
            {
                content.Add(new ByteArrayContent(output.BinaryResponse), "response");
                foreach (GTransportStream stream in streams)
                {
                    content.Add(new StreamContent(stream.OpenRead()), stream.ShortName, stream.ShortName);
                }

                Context.Response.ContentType = content.Headers.ContentType.ToString();
                content.CopyTo(Context.Response.Body, null, default);
            }
        }

        private void ApplyOptions(AdapterOption[] options)
        {
            foreach (AdapterOption option in options)
            {
                if (option.IsHeader)
                {
                    SetResponseHeader(option.Name, option.Value as string);
                }
                else if (option.Name == "ResponseStatusCode")
                {
                    Context.Response.StatusCode = (int)option.Value;
                }
            }
        }
    }

    /// <summary>A file handed to or returned by an app logic, or a part kept in memory.</summary>
    public sealed class GTransportStream
    {
        private readonly byte[] Content;

        public GTransportStream(string path, string shortName, bool shared, bool deleteOnDispose)
        {
            Path = path;
            ShortName = shortName;
            Shared = shared;
            DeleteOnDispose = deleteOnDispose;
        }

        public GTransportStream(string shortName, byte[] content)
        {
            ShortName = shortName;
            Content = content;
        }

        public string Path { get; }
        public string ShortName { get; }
        private readonly bool Shared;
        internal readonly bool DeleteOnDispose;

        public Stream OpenRead() => Content != null
            ? new MemoryStream(Content, false)
            : File.Open(Path, FileMode.Open, FileAccess.Read, Shared ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read);

        public byte[] ReadAllBytes()
        {
            using (Stream stream = OpenRead())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    public sealed class GTransportStreams : IEnumerable<GTransportStream>, IDisposable
    {
        private readonly List<GTransportStream> Streams;

        private GTransportStreams(IEnumerable<GTransportStream> streams)
        {
            Streams = streams.ToList();
        }

        public GTransportStream this[string shortName] => Streams.FirstOrDefault(s => s.ShortName == shortName);

        public string[] Paths => Streams.Where(s => s.Path != null).Select(s => s.Path).ToArray();

        public static GTransportStreams Create(string transportTag, string instanceId, IEnumerable<GTransportStream> streams) =>
            new GTransportStreams(streams);

        public static GTransportStreams Create(string[] paths, bool shared) =>
            new GTransportStreams((paths ?? Array.Empty<string>()).Select(path => new GTransportStream(path, System.IO.Path.GetFileName(path), shared, false)));

        public IEnumerator<GTransportStream> GetEnumerator() => Streams.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            foreach (GTransportStream stream in Streams.Where(s => s.DeleteOnDispose && File.Exists(s.Path)))
            {
                File.Delete(stream.Path);
            }
        }
    }
}
