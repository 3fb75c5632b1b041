/*
 * Keeps per-tenant JSON configuration in tenant.json files under the tenant directory and looks up
 * module parameters in them. Reads try the tenant file first, then the root file, each
 * deserialized once into a MemoryCache entry keyed by its path. Save overwrites a file and then
 * drops every cached config. StorageLock is shared by the cache factory and the file write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Telvovio.General;
using Telvovio.App.Server;
using Telvovio.App.Core;
using NLog;
using System.Xml.Linq;
using Telvovio.App.Interface;
using Telvovio.General.ApplicationInterface;
using System.Runtime.Caching;
using Newtonsoft.Json;
using Telvovio.App.Interface.AibCoreConfig;

namespace Telvovio.Aib.Server
{
    public static class AibTenantConfigStorage
    {
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();

        private static readonly object StorageLock = new object();

        private static IAibConfig Config => GComponentCatalog.Mediate<IAibConfig>();

        public sealed class AibJsonConfig
        {
            public const int CurrentVersion = 1;

            public int Version;

            public ModuleSection[] Modules;

            [NonSerialized]
            [JsonIgnore]
            public string FullPath;

            public sealed class ModuleSection
            {
                public string ModuleName;

                public Parameter[] Parameters;
            }

            public sealed class Parameter
            {
                public string Name;

                public string Value;
            }
        }

        /// <summary>
        /// Lazy: each file is read only when the caller advances, so GetXElement stops reading once
        /// the tenant file answers. The key prefix matches the region Save invalidates, and entries
        /// expire after Config.SlidingCacheMinutes without access.
        /// </summary>
        public static IEnumerable<AibJsonConfig> LoadConfigHiearchy(IAibCallContext context)
        {
            foreach(string tenantConfigPath in FindExistingTenantConfigs(context.Tenant))
            {
                yield return GCache.GetOrAdd(MemoryCache.Default, $"AIB.Cache.Config.{tenantConfigPath}", StorageLock, () =>
                {
                    using(StreamReader file = File.OpenText(tenantConfigPath))
                    {
                        AibJsonConfig config = JsonSerializer.Create().Deserialize<AibJsonConfig>(new JsonTextReader(file));
                        config.FullPath = tenantConfigPath;
                        return config;
                    }
                }, () => new CacheItemPolicy { SlidingExpiration = new TimeSpan(hours: 0, minutes: Config.SlidingCacheMinutes, seconds: 0) });
            }
        }

        /// <summary>
        /// Returns the file text as stored plus its Version; a missing file throws from
        /// File.ReadAllText, and a null tenant reads the root tenant.json.
        /// </summary>
        public static LoadConfig.Response Load(LoadConfig.Request request)
        {
            string config = File.ReadAllText(TenantConfigPath(request.Tenant));
            return new LoadConfig.Response { Config = config, Version = JsonConvert.DeserializeObject<AibJsonConfig>(config).Version };
        }

        /// <summary>
        /// Deserializing before the lock makes malformed JSON throw before anything is written.
        /// Invalidation clears the configs of all tenants, not only the saved one, and the returned
        /// Version is the one in the submitted text.
        /// </summary>
        public static int Save(SaveConfig.Request request)
        {
            AibJsonConfig config = JsonConvert.DeserializeObject<AibJsonConfig>(request.Config);
            lock(StorageLock)
            {
                string path = TenantConfigPath(request.Tenant);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, request.Config);
            }
            GCache.InvalidateRegion(MemoryCache.Default, "AIB.Cache.Config.", StorageLock);
            return config.Version;
        }

        /// <summary>
        /// E.g. TenantDir C:\AIBLog and tenant t1 give C:\AIBLog\t1\tenant.json, while null maps to
        /// the root file.
        /// </summary>
        private static string TenantConfigPath(string tenant)
        {
            return Path.Combine(Config.TenantDir, tenant ?? string.Empty, "tenant.json");
        }

        /// <summary>
        /// The order sets precedence: the resolved tenant's file comes before the root file, and
        /// only files that exist at enumeration time are kept.
        /// </summary>
        private static IEnumerable<string> FindExistingTenantConfigs(IGTenant tenant)
        {
            return new[]
            {
                Path.Combine(Config.TenantDir, tenant.ResolvedTenant, "tenant.json"),
                Path.Combine(Config.TenantDir, "tenant.json")
            }.Where(path => File.Exists(path));
        }

        /// <summary>
        /// Every immediate subdirectory of the tenant directory is reported as a tenant name.
        /// </summary>
        public static LoadTenants.Response LoadTenants(LoadTenants.Request request)
        {
            return new LoadTenants.Response
            {
                Tenants = LoadTenantDirs().Select(dir => dir.Name).ToArray()
            };
        }

        /// <summary>
        /// An unset or missing tenant directory yields an empty sequence instead of an exception.
        /// </summary>
        public static IEnumerable<DirectoryInfo> LoadTenantDirs()
        {
            if(string.IsNullOrEmpty(Config.TenantDir))
            {
                return Enumerable.Empty<DirectoryInfo>();
            }

            if(!Directory.Exists(Config.TenantDir))
            {
                return Enumerable.Empty<DirectoryInfo>();
            }

            return Directory.EnumerateDirectories(Config.TenantDir).Select(path => new DirectoryInfo(path));
        }

        public static XElement GetXElement(string elementName, IAibCallContext context)
        {
            foreach(AibJsonConfig jsonConfig in LoadConfigHiearchy(context))
            {
                XElement parameter = FindParameterInConfig(elementName, context, jsonConfig);

                if(parameter != null)
                {
                    Logger.Trace("{ElementName} => [{Config}]", elementName, jsonConfig.FullPath);

                    return parameter;
                }
            }

            return null;
        }

        /// <summary>
        /// Module names match case-insensitively by lowercasing both sides, while parameter names
        /// must match exactly, so "Foo" finds module "foo" but "url" misses parameter "Url". The
        /// XElement is named after the parameter, so a name that is not a valid XML name throws.
        /// </summary>
        private static XElement FindParameterInConfig(string elementName, IAibCallContext context, AibJsonConfig config)
        {
            if(config != null)
            {
                string moduleName = context.Module.ToString().ToLower();

                AibJsonConfig.ModuleSection module = config.Modules.FirstOrDefault(m => m.ModuleName.ToLower() == moduleName);

                if(module != null)
                {
                    AibJsonConfig.Parameter parameter = module.Parameters.FirstOrDefault(p => p.Name == elementName);

                    if(parameter != null)
                    {
                        return new XElement(parameter.Name, parameter.Value);
                    }
                }
            }

            return null;
        }
    }
}
