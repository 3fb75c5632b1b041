// Stand-in for the maker's framework (namespace Telvovio.General.ApplicationServer): not the real
// library, only the members the back end calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Telvovio.App.Core;
using Telvovio.App.Server;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.General.ApplicationServer
{
    /// <summary>Calls one app logic method: resolves the interface, creates the app logic, finds the
    /// method on the interface or its base interfaces and invokes it.</summary>
    public abstract class GAbstractMethodInvoker : IMethodInvoker2
    {
        protected GAbstractMethodInvoker(GAppLogicFactory appLogicFactory, ExtensionAttribute[] invokerParams)
        {
            AppLogicFactory = appLogicFactory;
            InputStreams = ExtensionAttribute.Find(invokerParams, "BeforeInvoke") as GTransportStreams;
        }

        protected GAppLogicFactory AppLogicFactory { get; }
        protected GAppLogicMetaInfo MetaInfo { get; set; }
        protected MethodInfo MethodInfo { get; private set; }
        protected object Service { get; private set; }
        protected GTransportStreams InputStreams { get; }
        protected GTransportStreams OutputStreams { get; set; }

        protected abstract string RequestID { get; }

        protected abstract byte[] SerializeResponse(GAppServerTransportResponse response);

        protected abstract GAppServerTransportRequestBase DeserializeRequest(InvokeMethodInput input);

        protected abstract object[] BuildParams(GAppServerTransportRequestBase request);

        protected virtual object AfterInvoke(object invokeResult) => invokeResult;

        public abstract InvokeMethodOutput InvokeMethod(InvokeMethodInput invokeMethodInput);

        protected GAppServerTransportResponse InvokeMethod(GAppServerTransportRequestBase request)
        {
            Service = AppLogicFactory.Create(MetaInfo);
            MethodInfo = new[] { MetaInfo.InterfaceType }.Concat(MetaInfo.InterfaceType.GetInterfaces())
                .Select(type => type.GetMethod(request.name))
                .FirstOrDefault(method => method != null)
                ?? throw new MissingMethodException(MetaInfo.InterfaceType.FullName, request.name);

            object[] parameters = BuildParams(request);
            var response = new GAppServerTransportResponse();
            try
            {
                response.result = AfterInvoke(MethodInfo.Invoke(Service, parameters));
            }
            catch (TargetInvocationException e)
            {
                response.exc = e.InnerException;
            }

            return response;
        }

        protected string SerializeResponseJSON(GAppServerTransportResponse response, bool indented) =>
            JsonConvert.SerializeObject(new { response.result, exc = response.exc?.ToString() }, indented ? Formatting.Indented : Formatting.None, GAibJsonSettings.AibJsonSettings);

        protected string RequestAsLog(GAppServerTransportRequestBase request) => JsonConvert.SerializeObject(request, Formatting.Indented);

        public object ExecuteExtension(string name, object argument) => name == "AfterInvoke" ? OutputStreams?.Paths : null;
    }

    public sealed class GAppLogicExternalConfiguration
    {
    }

    /// <summary>Base of an app logic: takes its system configuration and its vault from the
    /// post-processor, and hands request secrets on to that vault.</summary>
    public abstract class GAppLogicExternal<TConfig> : IGConfigurable
    {
        protected TConfig Config { get; private set; }
        protected IGSecuredVault Vault { get; private set; }

        protected abstract TConfig CreateConfig(IGSystemConfiguration configuration);

        void IGConfigurable.Configure(object dependency)
        {
            switch (dependency)
            {
                case IGSystemConfiguration configuration:
                    Config = CreateConfig(configuration);
                    break;
                case IGSecuredVault vault:
                    Vault = vault;
                    break;
                case ImmutableArray<ISecret> secrets:
                    (Vault as IGConfigurable)?.Configure(secrets);
                    break;
            }
        }
    }

    public static class GTypeDiscovery
    {
        /// <summary>Interface types marked with TAttribute in the assemblies of the app's base folder
        /// whose names pass the filter.</summary>
        public static IEnumerable<(TAttribute Attribute, Type Type)> TypeDiscovery<TAttribute>(Func<string, bool> assemblyNameFilter) where TAttribute : Attribute
        {
            foreach (string file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.dll"))
            {
                if (!assemblyNameFilter(Path.GetFileNameWithoutExtension(file)))
                {
                    continue;
                }

                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException || e is ReflectionTypeLoadException)
                {
                    continue;
                }

                foreach (Type type in types.Where(t => t.IsInterface))
                {
                    TAttribute attribute = type.GetCustomAttribute<TAttribute>();
                    if (attribute != null)
                    {
                        yield return (attribute, type);
                    }
                }
            }
        }
    }

    public static class GAibModuleScanner
    {
        public static IEnumerable<(AibModuleAttribute Attribute, Type Type)> FindAibConnectors() =>
            GTypeDiscovery.TypeDiscovery<AibModuleAttribute>(name => name.StartsWith("Telvovio.", StringComparison.Ordinal));
    }
}
