/*
 * Overrides a few system parameters for the AIB server and passes every other name to the
 * standalone base configuration; any exception while resolving a name is logged as a warning and
 * yields the caller's default.
 */
using Telvovio.General;
using Telvovio.App.Server;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace Telvovio.Aib.Server
{
    public class AibSystemConfiguration: GStandaloneApplicationSystemConfiguration
    {
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();

        /// <summary>
        /// Evaluated per call, so the folder follows the local date: for tenant t1 it is
        /// C:\AIBLog\t1 plus a yyyy-MM-dd folder.
        /// </summary>
        public static string GetLogFolderDay()
        {
            return Path.Combine(GetArchivePathRoot(), $"{DateTime.Now:yyyy-MM-dd}");
        }

        public static string GetArchivePathRoot()
        {
            // The tenant comes from the NLog scope property resolved_tenant; a missing, non-string
            // or empty value leaves the root log folder.
            if(ScopeContext.TryGetProperty("resolved_tenant", out object tenant) && !string.IsNullOrEmpty(tenant as string))
            {
                return Path.Combine(AibConfig.LogFolder, tenant as string);
            }
            else
            {
                return AibConfig.LogFolder;
            }
        }

        public AibSystemConfiguration(Dictionary<string, string> appConfigSet): base(appConfigSet)
        {
        }

        public override string GetSystemParameter(string name, string defaultValue)
        {
            try
            {
                switch(name)
                {
                    // Empty or missing Profile and Vaults settings fall back to fixed names
                    // instead of defaultValue.
                    case "Profile":
                        string profile = AibPlatformProvider.Current.Get("Profile");
                        return string.IsNullOrEmpty(profile) ? "GWSIDS02" : profile;

                    case "Vaults":
                        string value = AibPlatformProvider.Current.Get("Vaults");
                        return string.IsNullOrEmpty(value) ? "WindowsCertStore" : value;

                    case "Archive-path":
                        return GetLogFolderDay();

                    case "Archive-path2":
                        return AibConfig.LogFolder;

                    // Always "false", whatever the configuration holds.
                    case "AllowUnstrustedSslCertificate":
                        return "false";
                    default:
                        return base.GetSystemParameter(name, defaultValue);
                }
            }
            catch(Exception)
            {
                Logger.Warn("AIB-GetSystemParameter failed on: [{Name}] - return default: [{defaultValue}]", name, defaultValue);
                return defaultValue;
            }
        }
    }
}
