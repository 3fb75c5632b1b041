/*
 * Supplies AIB server settings, mostly read from the platform provider on each access through
 * GetConfigValue. That method falls back to a per-key default when a key is absent or fails to
 * parse. Interface members delegate to the static properties, so IAibConfig users and static
 * callers see the same values. The proxy password secret comes from the vault and is kept in a
 * static field after the first lookup, while Revize comes from the mediated system configuration
 * instead.
 */
using Telvovio.General;

using System;

namespace Telvovio.Aib.Server
{
    public class AibConfig : IAibConfig
    {
        protected static IGSystemConfiguration SystemConfiguration => GComponentCatalog.Mediate<IGSystemConfiguration>();

        private static IGSecuredVault Vault => GComponentCatalog.Mediate<IGSecuredVault>();

        public const string Faze = "GWSIDS02";

        public static string Revize => SystemConfiguration.GetSystemParameter("Revize", string.Empty);

        string IAibConfig.LogFolder => AibConfig.LogFolder;

        IPasswordSecret IAibConfig.SystemProxyPassword => SystemProxyPasswordSecret;

        GProxyType IAibConfig.SystemProxyType => AibConfig.SystemProxyType;

        string IAibConfig.SystemProxyUserName => SystemProxyUserName;

        string IAibConfig.SystemProxyUrl => SystemProxyUrl;

        string IAibConfig.SystemProxyScheme => SystemProxyScheme;

        bool IAibConfig.WriteResponseRequestID => true;

        int IAibConfig.StorageLogsLimit => AibConfig.StorageLogsLimit;

        GWebAccessModes IAibConfig.Mode => GetConfigEnum("Mode", GWebAccessModes.WhiteList);

        string IAibConfig.WhitelistPath => GetConfigString("WhiteList", string.Empty);

        string IAibConfig.DefaultTenant => GetConfigString("DefaultTenant", string.Empty);

        string IAibConfig.TenantDir => TenantDir;

        /// <summary>
        /// Exposed as IAibConfig.SlidingCacheMinutes, which the tenant config storage uses as the
        /// sliding expiration of cached tenant files.
        /// </summary>
        internal const int SlidingCacheMinutes = 10;

        int IAibConfig.SlidingCacheMinutes => SlidingCacheMinutes;



        public static string SystemProxyUrl => GetConfigString(nameof(IAibConfig.SystemProxyUrl), null);

        public static string SystemProxyScheme => GetConfigString(nameof(IAibConfig.SystemProxyScheme), null);

        public static string SystemProxyUserName => GetConfigString(nameof(IAibConfig.SystemProxyUserName), null);

        public static string SystemProxyPassword =>
            Return<string>.WhenExists(
                () => SystemProxyPasswordSecret,
                secret => secret.Secret,
                () =>
                {
                    GLogManager.CurrentClassLogger().Warn($"AIB [{nameof(SystemProxyPassword)}] is not present in vault - using empty password!");
                    return string.Empty;
                }
            );

        private static IPasswordSecret _SystemProxyPasswordSecret;

        /// <summary>
        /// A non-null vault result is kept for the life of the process, so a later vault change is
        /// not seen; a null result is not kept and the vault is asked again on the next access.
        /// </summary>
        public static IPasswordSecret SystemProxyPasswordSecret =>
            _SystemProxyPasswordSecret ?? (_SystemProxyPasswordSecret = Vault.GetPasswordSecret(nameof(IAibConfig.SystemProxyPassword)));

        public static GProxyType SystemProxyType => GetConfigEnum("SystemProxyType", GProxyType.ProxyNone);


        public static int TimeoutWS => GetConfigInt(nameof(TimeoutWS), 100000);


        public static int StorageLogsLimit => GetConfigInt(nameof(StorageLogsLimit), 1000);

        /// <summary>
        /// Tenant folders share the log folder root, which is C:\AIBLog by default.
        /// </summary>
        public static string TenantDir => LogFolder;

        public static string LogFolder => GetConfigString(nameof(LogFolder), @"C:\AIBLog");


        protected static int GetConfigInt(string key, int defaultValue) =>
            GetConfigValue(key, defaultValue, value => Int32.Parse(value));

        protected static bool GetConfigBool(string key, bool defaultValue) =>
            GetConfigValue(key, defaultValue, value => Boolean.Parse(value));

        protected static string GetConfigString(string key, string defaultValue) =>
            GetConfigValue(key, defaultValue, value => value ?? defaultValue);

        /// <summary>
        /// Enum.Parse is case-sensitive here, so "whitelist" fails to match WhiteList and the
        /// default is used.
        /// </summary>
        protected static T GetConfigEnum<T>(string key, T defaultValue) =>
            GetConfigValue(key, defaultValue, value => (T)Enum.Parse(typeof(T), value));

        /// <summary>
        /// A missing key returns defaultValue without logging; a parser exception is logged with
        /// the raw value and also returns defaultValue, e.g. StorageLogsLimit set to "abc" gives
        /// 1000. Nothing is cached, so each property read queries the provider again.
        /// </summary>
        private static T GetConfigValue<T>(string key, T defaultValue, Func<string, T> parser)
        {
            if(AibPlatformProvider.Current.ContainsKey(key))
            {
                string value = AibPlatformProvider.Current.Get(key);

                try
                {
                    return parser(value);
                }
                catch(Exception e)
                {
                    GLogManager.CurrentClassLogger().Error(e, $"GetConfigValue[{typeof(T).Name}]({key}) => INVALID VALUE: {value}");
                }
            }

            return defaultValue;
        }
    }
}
