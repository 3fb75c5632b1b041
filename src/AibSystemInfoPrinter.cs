/*
 * Writes startup diagnostics to a supplied logger. PrintAvailableConnectors walks every AibModules
 * value except Unknown, All and Undefined, and logs whether the dispatch catalog has a dispatch
 * record, an ASMX module, both or neither for each one. PrintStartupInfo logs the operating
 * system, bitness, framework version and machine name, then lists active non-loopback network
 * interfaces with their IPv4 addresses. Any failure while listing interfaces is swallowed so that
 * startup continues.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Aib.Server
{
    public static class AibSystemInfoPrinter
    {
        private static IAibDispatchCatalog DispatchCatalog => GComponentCatalog.Mediate<IAibDispatchCatalog>();

        public static void PrintAvailableConnectors(IGLogger logger)
        {
            logger.Info(
                "----------------------------------------------------------------------------------"
            );

            var modules = Enum.GetValues(typeof(AibModules))
                .OfType<AibModules>()
                .Except(new[] { AibModules.Unknown, AibModules.All, AibModules.Undefined });
            foreach (var module in modules)
            {
                // Only the first record for each module is logged, and a module with both a record
                // and an ASMX entry gets two lines.
                var wsdl = DispatchCatalog.DispatchRecords.FirstOrDefault(c => c.Module.AibModule == module);
                if (wsdl != null)
                {
                    logger.Info("✅ {Connector}", wsdl.Module);
                }

                var asmx = DispatchCatalog.AsmxModules.FirstOrDefault(a => a.AibModule == module);
                if (asmx != null)
                {
                    logger.Info("✅ {Asmx} .ASMX", asmx);
                }


                // Reported at error level only; nothing is thrown and the loop moves on to the
                // next module.
                if (asmx == null && wsdl == null)
                {
                    logger.Error("🛑 [{AibModule}] dll is not present",
                        module);
                }
            }

            logger.Info(
                "----------------------------------------------------------------------------------"
            );
        }

        public static void PrintStartupInfo(IGLogger logger)
        {
            // The {bits} slot shows whether the operating system is 64-bit, and {aib64} whether
            // the process is; both print as True or False.
            logger.Info("Sysinfo {OSVersion}(64-{bits}), AIB64: {aib64}, .NET: {net}, name: {name}",
                Environment.OSVersion, Environment.Is64BitOperatingSystem, Environment.Is64BitProcess,
                GetRunningFrameworkVersion(),
                Environment.MachineName);

            PrintInterfaces(logger);
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types")]
        private static void PrintInterfaces(IGLogger logger)
        {
            try
            {
                logger.Info("Network interfaces - will be listened to at:");
                logger.Info(
                    "----------------------------------------------------------------------------------"
                );
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => IsValidInterface(n));
                foreach (var interFace in interfaces)
                {
                    PrintInterface(interFace, logger);
                }
            }
            catch
            {
            }
        }

        private static void PrintInterface(NetworkInterface nif, IGLogger logger)
        {
            var addresses = nif.GetIPProperties().UnicastAddresses
                .Where(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => $"{a.Address}/{a.IPv4Mask}");
            var ips = string.Join(", ", addresses);
            logger.Info($"\t[{nif.Name}] - {ips}");
        }

        private static bool IsValidInterface(NetworkInterface nif)
        {
            // Interfaces that are loopback or not up are skipped.
            return nif.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                   nif.OperationalStatus == OperationalStatus.Up;
        }

        public static string GetRunningFrameworkVersion()
        {
            // Reads the file version of the assembly that defines System.Object, which is the core
            // library. When that attribute is absent, Environment.Version is used instead.
            var assembly = typeof(object).GetTypeInfo().Assembly;
            var attribute = assembly?.GetCustomAttribute(typeof(AssemblyFileVersionAttribute));
            if (attribute is AssemblyFileVersionAttribute fileVersionAttribute)
            {
                return fileVersionAttribute.Version;
            }
            else
            {
                return Environment.Version.ToString(); // fallback
            }
        }
    }
}
