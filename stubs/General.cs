// Stand-in for the maker's framework (namespace Telvovio.General): not the real library, only the
// members the back end calls, written from those callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using NLog;

namespace Telvovio.General
{
    /// <summary>Process-wide registry of components, one per contract type.</summary>
    public static class GComponentCatalog
    {
        private static readonly ConcurrentDictionary<Type, object> Components = new ConcurrentDictionary<Type, object>();

        public static void Register<T>(T component) => Components[typeof(T)] = component;

        public static T Mediate<T>() => Mediate<T>(true);

        public static T Mediate<T>(bool required)
        {
            if (Components.TryGetValue(typeof(T), out object component))
            {
                return (T)component;
            }

            return required ? throw new InvalidOperationException($"Component {typeof(T).FullName} is not registered") : default;
        }
    }

    public interface IGLogger : ILogger
    {
    }

    public sealed class GLogger : Logger, IGLogger
    {
    }

    public static class GLogManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IGLogger CurrentClassLogger() => LogManager.LogFactory.GetLogger<GLogger>(CallerClassName(2));

        public static IGLogger TRACES => LogManager.LogFactory.GetLogger<GLogger>(nameof(TRACES));

        public static IGLogger SIEM => LogManager.LogFactory.GetLogger<GLogger>(nameof(SIEM));

        public static IGLogger LICENSE => LogManager.LogFactory.GetLogger<GLogger>(nameof(LICENSE));

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string CallerClassName(int skipFrames)
        {
            Type type = new StackFrame(skipFrames).GetMethod()?.DeclaringType;
            while (type?.DeclaringType != null && type.IsDefined(typeof(CompilerGeneratedAttribute), false))
            {
                type = type.DeclaringType;
            }

            return type?.FullName ?? "Unknown";
        }
    }

    public interface IGSystemConfiguration
    {
        string GetSystemParameter(string name, string defaultValue);
    }

    /// <summary>System configuration over a fixed set of application settings.</summary>
    public class GStandaloneApplicationSystemConfiguration : IGSystemConfiguration
    {
        private readonly Dictionary<string, string> AppConfigSet;

        public GStandaloneApplicationSystemConfiguration(Dictionary<string, string> appConfigSet)
        {
            AppConfigSet = appConfigSet;
        }

        public virtual string GetSystemParameter(string name, string defaultValue) =>
            AppConfigSet.TryGetValue(name, out string value) ? value : defaultValue;
    }

    public enum GProxyType
    {
        None,
        ProxyNone = None,
        NotSet,
        PasswordCredential,
        CustomWithCredentials = PasswordCredential,
        DefaultCredential,
        SystemWithCredentials = DefaultCredential,
    }

    public enum GWebAccessModes
    {
        WhiteList,
        WhiteListForbidden,
    }

    public interface IExistable
    {
        bool Exists { get; }
    }

    public enum SecretScope
    {
        Vault,
        AibModuleScoped,
        Request,
    }

    public interface ISecret : IExistable, IDisposable
    {
        SecretScope Scope { get; }
        string VaultId { get; }
    }

    public interface IPasswordSecret : ISecret
    {
        string Secret { get; }
    }

    public interface ICertificateSecret : ISecret
    {
        X509Certificate2 Certificate { get; }
        bool IsCertificateDateValid { get; }
    }

    public interface IGSecuredVault
    {
        string Name { get; }
        string Id { get; }
        ICertificateSecret GetCertificateSecret(string path);
        IPasswordSecret GetPasswordSecret(string path);
    }

    public static class GSecuredVaultExtensions
    {
        public static void WhenPasswordSecretExists(this IGSecuredVault vault, string path, Action<IPasswordSecret> action)
        {
            IPasswordSecret secret = vault.GetPasswordSecret(path);
            if (secret.Exists)
            {
                action(secret);
            }
        }
    }

    public static class Return<T>
    {
        public static T WhenExists<TExistable>(Func<TExistable> get, Func<TExistable, T> then, Func<T> otherwise) where TExistable : IExistable
        {
            TExistable value = get();
            return value != null && value.Exists ? then(value) : otherwise();
        }
    }

    /// <summary>Vault of this machine: passwords from environment variables named by the path,
    /// certificates from the current user's "My" store by thumbprint.</summary>
    public sealed class GStandaloneSecuredVault : IGSecuredVault
    {
        public string Name => "Standalone vault";

        public string Id => "Standalone";

        public ICertificateSecret GetCertificateSecret(string path)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2 certificate = store.Certificates.Find(X509FindType.FindByThumbprint, path, false).OfType<X509Certificate2>().FirstOrDefault();
                return new CertificateSecret(certificate, Id);
            }
        }

        public IPasswordSecret GetPasswordSecret(string path) => new EnvironmentPasswordSecret(path, Id);

        private sealed class EnvironmentPasswordSecret : IPasswordSecret
        {
            private readonly string Path;

            internal EnvironmentPasswordSecret(string path, string vaultId)
            {
                Path = path;
                VaultId = vaultId;
            }

            public string Secret => Environment.GetEnvironmentVariable(Path);
            public bool Exists => Secret != null;
            public SecretScope Scope => SecretScope.Vault;
            public string VaultId { get; }

            public void Dispose()
            {
            }
        }

        private sealed class CertificateSecret : ICertificateSecret
        {
            internal CertificateSecret(X509Certificate2 certificate, string vaultId)
            {
                Certificate = certificate;
                VaultId = vaultId;
            }

            public X509Certificate2 Certificate { get; }
            public bool IsCertificateDateValid => Exists && DateTime.Now >= Certificate.NotBefore && DateTime.Now <= Certificate.NotAfter;
            public bool Exists => Certificate != null;
            public SecretScope Scope => SecretScope.Vault;
            public string VaultId { get; }

            public void Dispose() => Certificate?.Dispose();
        }
    }

    /// <summary>A password secret that came with one request, as base64 JSON {"Path":..,"Secret":..}.</summary>
    public sealed class GAibRequestSecret : IPasswordSecret
    {
        public string Path { get; set; }
        public string Secret { get; set; }

        [JsonIgnore]
        public bool Exists => Secret != null;

        [JsonIgnore]
        public SecretScope Scope => SecretScope.Request;

        [JsonIgnore]
        public string VaultId => "Request";

        public static ISecret Deserialize(string base64) =>
            JsonConvert.DeserializeObject<GAibRequestSecret>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));

        public void Dispose()
        {
            Secret = null;
        }
    }

    public interface IGConfigurable
    {
        void Configure(object dependency);
    }

    public interface IGAppLogicPostProcessor
    {
        object PostProcess(object appLogic);
    }

    public enum AibModules
    {
        Unknown,
        All,
        Undefined,
        Core,
        ExportUtility,
    }

    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class AibModuleAttribute : Attribute
    {
        public AibModuleAttribute(AibModules module, int pol, int ppol)
        {
            AibModule = module;
            Pol = pol;
            PPol = ppol;
        }

        public AibModules AibModule { get; }
        public int Pol { get; }
        public int PPol { get; }

        public override string ToString() => $"{AibModule}({Pol}.{PPol})";
    }

    public interface IGAibProtocolRequest
    {
        string ConnectorType { get; }
        string MethodName { get; }
    }

    public interface IGAibCompatibilityResolver
    {
        GAibCompatibilityResolverResult ResolveVersionType(IGAibProtocolRequest protocolRequest);
    }

    public sealed class GAibCompatibilityResolverResult
    {
        public string ResolvedType { get; private set; }

        public static GAibCompatibilityResolverResult AllowAnyVersion(IGAibProtocolRequest request) =>
            new GAibCompatibilityResolverResult { ResolvedType = request.ConnectorType };
    }

    public interface IGAppMessageStorage
    {
        void Store(string message);
        IEnumerable<string> LoadAll();
    }

    /// <summary>Keeps the newest messages, at most the given count.</summary>
    public sealed class GAppMessageStorage : IGAppMessageStorage
    {
        private readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
        private readonly int Limit;

        public GAppMessageStorage(int limit)
        {
            Limit = limit;
        }

        public void Store(string message)
        {
            Messages.Enqueue(message);
            while (Messages.Count > Limit && Messages.TryDequeue(out _))
            {
            }
        }

        public IEnumerable<string> LoadAll() => Messages.ToArray();
    }

    public interface IGPathMapper
    {
        string GetAbsolutePath(string relativePath);
    }

    public sealed class GPathMapper : IGPathMapper
    {
        private readonly string BaseFolder;

        public GPathMapper(string baseFolder)
        {
            BaseFolder = baseFolder;
        }

        public string GetAbsolutePath(string relativePath) => System.IO.Path.GetFullPath(System.IO.Path.Combine(BaseFolder, relativePath));
    }

    public static class GCache
    {
        public static T GetOrAdd<T>(MemoryCache cache, string key, object lockObject, Func<T> factory, Func<CacheItemPolicy> policy) where T : class
        {
            lock (lockObject)
            {
                if (cache.Get(key) is T cached)
                {
                    return cached;
                }

                T value = factory();
                if (value != null)
                {
                    cache.Set(key, value, policy());
                }

                return value;
            }
        }

        public static void InvalidateRegion(MemoryCache cache, string keyPrefix, object lockObject)
        {
            lock (lockObject)
            {
                foreach (string key in cache.Select(item => item.Key).Where(key => key.StartsWith(keyPrefix, StringComparison.Ordinal)).ToList())
                {
                    cache.Remove(key);
                }
            }
        }
    }

    public interface IGAppApplicationEventSink
    {
        void CreateEvent(Telvovio.App.Core.GAppApplicationEvent appEvent);
    }

    public interface IGWhitelistProvider
    {
        bool IsAllowed(string url);
    }

    public interface IGHttpProxyFactory
    {
        System.Net.IWebProxy CreateWebProxy();
    }

    public interface IGLicenseProvider
    {
        string[] GetCertificatePaths();
        bool IsAibModuleCallLicensed(AibModuleAttribute aibModuleAttribute, Telvovio.General.ApplicationInterface.IGTenant tenant);
    }

    public interface IGObject
    {
    }

    /// <summary>Exception with a message code of its thrower's namespace and a message resource code;
    /// the message is "[namespace.code] resourceCode args", the resource text is not resolved here.</summary>
    public class GException : Exception
    {
        public GException(int code, int resourceCode, params object[] args) : base(FormatMessage(code, resourceCode, args))
        {
        }

        private static string FormatMessage(int code, int resourceCode, object[] args)
        {
            Type thrower = new StackTrace().GetFrames()
                .Select(frame => frame.GetMethod()?.DeclaringType)
                .FirstOrDefault(type => type != null && !typeof(GException).IsAssignableFrom(type));
            string arguments = args == null || args.Length == 0 ? string.Empty : " " + string.Join(", ", args);
            return $"[{thrower?.Namespace}.{code}] {resourceCode}{arguments}";
        }
    }

    public class GArgumentException : GException
    {
        public GArgumentException(int code, int resourceCode, params object[] args) : base(code, resourceCode, args)
        {
        }
    }

    public class GArgumentOutOfRangeException : GException
    {
        public GArgumentOutOfRangeException(int code, int resourceCode, params object[] args) : base(code, resourceCode, args)
        {
        }
    }

    public class GNullReferenceException : GException
    {
        public GNullReferenceException(int code, int resourceCode, params object[] args) : base(code, resourceCode, args)
        {
        }
    }

    public class GNotImplementedException : GException
    {
        public GNotImplementedException(int code, int resourceCode, params object[] args) : base(code, resourceCode, args)
        {
        }
    }
}
