/*
 * Starts an ASP.NET Core host and routes every incoming request, whatever its path or method, to
 * HandleRequest. Before the host is built, RegisterComponents fills GComponentCatalog from
 * web.config and the base folder, then loads NLog.config and logs startup and connector info, so
 * every service exists before the first call. Each request gets its own call context. A handler
 * runs that context with the Referer whitelist check, and the context is ended in a finally block
 * even when handling throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using NLog;
using NLog.Config;
using Telvovio.App.Server;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Aib.Server
{
    public static class Program
    {
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();

        public static void Main(string[] args)
        {
            // Relative paths of web.config (LogFolder, WhiteList) are relative to the app's folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            RegisterComponents(AppContext.BaseDirectory);

            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            // Kestrel rejects synchronous body reads and writes by default. HandleRequest runs
            // wholly on the calling thread, and the adapter writes responses with blocking
            // Body.Write calls, which would otherwise throw.
            builder.WebHost.ConfigureKestrel(options => options.AllowSynchronousIO = true);
            WebApplication app = builder.Build();
            // Run with a delegate adds terminal middleware, so no later middleware is reached. The
            // completed task is returned only after the synchronous handling has finished; the
            // parameterless Run below starts listening and blocks until shutdown.
            app.Run(context =>
            {
                HandleRequest(context);
                return Task.CompletedTask;
            });
            app.Run();
        }

        /// <summary>
        /// Registers the back end's components from the web.config and NLog.config in baseFolder,
        /// then prints the startup info and the available connectors.
        /// </summary>
        public static void RegisterComponents(string baseFolder)
        {
            string webConfigPath = Path.Combine(baseFolder, "web.config");
            GComponentCatalog.Register<IAibPlatformProvider>(new AibWebConfigPlatformProvider(webConfigPath));
            GComponentCatalog.Register<IAibConfig>(new AibConfig());
            GComponentCatalog.Register<IGSystemConfiguration>(new AibSystemConfiguration(ReadAppSettings(webConfigPath)));
            GComponentCatalog.Register<IGSecuredVault>(new GStandaloneSecuredVault());
            GComponentCatalog.Register<IGPathMapper>(new GPathMapper(baseFolder));
            GComponentCatalog.Register<IGAppMessageStorage>(new GAppMessageStorage(AibConfig.StorageLogsLimit));
            GComponentCatalog.Register<IGLicenseProvider>(new AibLicenseProvider());
            GComponentCatalog.Register<IGWhitelistProvider>(new AibWhitelistProvider());
            GComponentCatalog.Register<IGHttpProxyFactory>(new AibHttpProxyFactory());
            GComponentCatalog.Register<IGAppApplicationEventSink>(new AibEventSink());
            GComponentCatalog.Register<IAibDispatchCatalog>(new AibDispatchCatalog());
            GComponentCatalog.Register<IGAppServerContext>(new GAppServerContext(new GApplicationHolder
            {
                ApplicationName = "AIB",
                Application = new AibApplication(),
                ApplicationConfig = new GApplicationConfig { LogRequests = true, LogResponses = true },
            }));

            LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(baseFolder, "NLog.config"));
            AibMemoryTarget.AddSelfWhenEnabled(LogManager.LogFactory);
            // Applies the new configuration and the added memory target to loggers that were
            // already created.
            LogManager.ReconfigExistingLoggers();

            AibHttpProxyFactory.Configure(HttpClient.DefaultProxy);
            AibSystemInfoPrinter.PrintStartupInfo(Logger);
            AibSystemInfoPrinter.PrintAvailableConnectors(Logger);
        }

        public static void HandleRequest(HttpContext httpContext)
        {
            IAibCallContext context = new AibCallContext(new GHttpContextAdapter(httpContext));
            try
            {
                new AibHandler(context, IsAllowed).HandleRequest();
            }
            finally
            {
                // Runs whether the handler returns or throws, so each request's context is ended
                // once.
                context.EndRequest();
            }
        }

        private static bool IsAllowed(IAibCallContext context)
        {
            // A request without a Referer header is checked as an empty string. The whitelist
            // provider therefore always gets a non-null URL and decides itself whether an empty
            // source is allowed.
            string sourceUrl = context.HttpContextAdapter.GetMetadata(HttpMetadata.Referer) ?? string.Empty;
            return GComponentCatalog.Mediate<IGWhitelistProvider>().IsAllowed(sourceUrl);
        }

        private static Dictionary<string, string> ReadAppSettings(string webConfigPath)
        {
            // Only add elements inside appSettings elements directly under the root are read. A
            // missing value attribute gives a null value. A missing key attribute gives a null
            // key, and ToDictionary throws on that and on a repeated key. Example: an add with key
            // Profile and value Dev becomes the entry Profile to Dev.
            return XDocument.Load(webConfigPath).Root.Elements("appSettings").Elements("add")
                .ToDictionary(add => (string)add.Attribute("key"), add => (string)add.Attribute("value"));
        }
    }
}
