/*
 * Resolves per-call system parameters by first trying a lookup scoped by the call context. It then
 * tries an aibSettings path built from the lowercased module name, e.g. module Foo and name Url
 * give aibSettings/foo/Url.
 */
using Telvovio.General;
using System;
using System.Xml.Linq;

namespace Telvovio.Aib.Server
{
    public sealed class AibSystemConfigurationAppLogicExternal: IGSystemConfiguration
    {
        private static IAibPlatformProvider AibPlatformProvider => GComponentCatalog.Mediate<IAibPlatformProvider>();

        private readonly IAibCallContext Context;

        public AibSystemConfigurationAppLogicExternal(IAibCallContext context)
        {
            Context = context;
        }

        string IGSystemConfiguration.GetSystemParameter(string name, string defaultValue)
        {
            try
            {
                XElement configParam = AibPlatformProvider.GetXElement(elementName: name, Context);

                if(configParam == null)
                {
                    string path = $"aibSettings/{Context.Module.ToString().ToLower()}/{name}";

                    configParam = AibPlatformProvider.GetXElement(elementName: path);
                }

                // An element found with empty text returns that empty text, not the default.
                return configParam == null ? defaultValue : configParam.Value;
            }
            catch(Exception)
            {
                // Lookup errors are swallowed and yield defaultValue without logging.
                return defaultValue;
            }
        }
    }
}
