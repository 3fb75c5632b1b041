/*
 * Tests the rules the jobs depend on: how a tenant name is resolved against the folders under the
 * log root, how archived request logs are found by id and time, how connector types are matched
 * for compatibility, and how invalid settings fall back. Tests that depend on folders or settings
 * start the back end first and then create tenant or archive folders under the log folder it
 * returns.
 */
using System;
using System.IO;
using System.Linq;
using Telvovio.General;
using Xunit;

namespace Telvovio.Aib.Server.Tests
{
    /// <summary>The rules the jobs rest on: tenant resolution, archive look-up, compatibility and settings.</summary>
    public sealed class RuleTests
    {
        [Fact]
        public void TenantResolverPrefersFullMatchAndNeedsTheFirstTwoParts()
        {
            string logFolder = Backend.Start(("DefaultTenant", "A_Q_C"));
            foreach (string tenant in new[] { "A_B_X", "A_B_C", "A_Q_C" })
            {
                Directory.CreateDirectory(Path.Combine(logFolder, tenant));
            }

            // A_B_C matches exactly. A_B_Z shares its first two parts with A_B_X and A_B_C, so it
            // resolves to one of them. A_Z_C and Z_B_C share no first two parts with any folder
            // and give an empty string. Empty input gives the DefaultTenant.
            Assert.Equal("A_B_C", GAibTenantResolver.ResolveTenant("A_B_C").ResolvedTenant);
            Assert.StartsWith("A_B_", GAibTenantResolver.ResolveTenant("A_B_Z").ResolvedTenant);
            Assert.Equal(string.Empty, GAibTenantResolver.ResolveTenant("A_Z_C").ResolvedTenant);
            Assert.Equal(string.Empty, GAibTenantResolver.ResolveTenant("Z_B_C").ResolvedTenant);
            Assert.Equal("A_Q_C", GAibTenantResolver.ResolveTenant(string.Empty).ResolvedTenant);
        }

        [Fact]
        public void ArchiveFindsTheProfileFilesOfTheRequestWithinAnHourOfTheEvent()
        {
            string logFolder = Backend.Start();
            string id = Guid.NewGuid().ToString();
            string folder = Path.Combine(logFolder, "T", "2026-01-01", "Core");
            Directory.CreateDirectory(folder);
            // File names follow profile.Request-id-timestamp. The two decoys differ only in
            // profile or in id.
            string wanted = Path.Combine(folder, $"GWSIDS02.Request-{id}-20260101235959000000.json");
            foreach (string file in new[] { wanted, Path.Combine(folder, $"OTHERPRO.Request-{id}-20260101235959000000.json"), Path.Combine(folder, $"GWSIDS02.Request-{Guid.NewGuid()}-20260101235959000000.json") })
            {
                File.WriteAllText(file, "{}");
            }

            // The event at 00:30 is 31 seconds past 30 minutes after the file's 23:59:59 stamp, so
            // within an hour even though the folder is dated the day before. At 01:30 it is about
            // 90 minutes, so nothing is found.
            AibArchiveDatabase.LogFile found = Assert.Single(AibArchiveDatabase.FindLogFiles(id, new DateTime(2026, 1, 2, 0, 30, 0), "T"));
            Assert.Equal((wanted, "Request"), (found.File, found.Type));
            Assert.Empty(AibArchiveDatabase.FindLogFiles(id, new DateTime(2026, 1, 2, 1, 30, 0), "T"));
        }

        /// <summary>
        /// Minimal request: only ConnectorType varies, and MethodName is fixed.
        /// </summary>
        private sealed class ProtocolRequest : IGAibProtocolRequest
        {
            public string ConnectorType { get; init; }
            public string MethodName => "Method";
        }

        [Fact]
        public void CompatibilityResolverMatchesTheLastTypeSegmentOrAny()
        {
            // The resolver is given either a type's last name segment or * to accept any type.
            IGAibCompatibilityResolver connector = new AibCompatibilityResolver("IConnector");
            IGAibCompatibilityResolver any = new AibCompatibilityResolver("*");

            Assert.Equal("Ns.V2.IConnector, Asm", connector.ResolveVersionType(new ProtocolRequest { ConnectorType = "Ns.V2.IConnector, Asm" })?.ResolvedType);
            // IConnector2 does not match IConnector, because the whole last segment is compared
            // rather than a prefix.
            Assert.Null(connector.ResolveVersionType(new ProtocolRequest { ConnectorType = "Ns.V2.IConnector2, Asm" }));
            Assert.Equal("Ns.V2.IConnector2, Asm", any.ResolveVersionType(new ProtocolRequest { ConnectorType = "Ns.V2.IConnector2, Asm" })?.ResolvedType);
        }

        [Fact]
        public void InvalidSettingLogsAndFallsBackToTheDefault()
        {
            // Both values are invalid: "many" is not a number and "Nobody" is not an access mode.
            Backend.Start(("StorageLogsLimit", "many"), ("Mode", "Nobody"));
            IAibConfig config = GComponentCatalog.Mediate<IAibConfig>();

            // The defaults are 1000 and WhiteList, and the rejected value is written to the
            // message log.
            Assert.Equal((1000, GWebAccessModes.WhiteList), (config.StorageLogsLimit, config.Mode));
            Assert.Contains(GComponentCatalog.Mediate<IGAppMessageStorage>().LoadAll(), record => record.Contains("INVALID VALUE: many"));
        }
    }
}
