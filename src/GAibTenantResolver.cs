/*
 * Turns a tenant header into a tenant whose underscore-separated parts are matched against the
 * tenant folders on disk. ResolveTenant puts the configured default in place of an empty header,
 * parses the header, and asks ResolveTenantDirectory for the best-scoring folder. When a folder is
 * found, its name is copied into ResolvedTenant; otherwise ResolvedTenant stays empty. Folder
 * names are split by the same rules as headers, so header "A_B_C" prefers folder "A_B_C" over
 * "A_B_X", and never picks a folder whose first two parts differ.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Aib.Server;

public static class GAibTenantResolver
{
    private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();

    private static IAibConfig AibConfig => GComponentCatalog.Mediate<IAibConfig>();

    public static IGTenant ResolveTenant(string tenantHeader)
    {
        if (string.IsNullOrEmpty(tenantHeader))
        {
            Logger.Warn("🔌 Tenant header is empty - using default tenant: [{DefaultTenant}]. Please create folder", AibConfig.DefaultTenant);
            tenantHeader = AibConfig.DefaultTenant;
        }
        var requestTenant = new AibTenant(tenantHeader);
        var directoryTenant = ResolveTenantDirectory(requestTenant);
        if (directoryTenant != null)
        {
            requestTenant.ResolvedTenant = directoryTenant.ResolvedTenant; // assign actual directory name
        }
        return requestTenant;
    }

    private static AibTenant ResolveTenantDirectory(IGTenant tenant)
    {
        var bestMatch = AibTenantConfigStorage
            .LoadTenantDirs()
            .Select(dir => new AibTenant(dir))
            .Select(t =>
            {
                // Score 2 needs all three parts to be equal, and score 1 only the first two. Score
                // 0 entries are dropped, so a folder whose first or second part differs never
                // matches. Among equal scores, the first folder in LoadTenantDirs order wins,
                // because OrderByDescending keeps the input order for ties.
                if (t.Lic == tenant.Lic && t.PT == tenant.PT && t.Ico == tenant.Ico)
                    return new { Score = 2, TenantInfo = t };
                else if (t.Lic == tenant.Lic && t.PT == tenant.PT)
                    return new { Score = 1, TenantInfo = t };
                else
                    return new { Score = 0, TenantInfo = t };
            })
            .Where(t => t.Score > 0)
            .OrderByDescending(t => t.Score)
            .FirstOrDefault();
        return bestMatch?.TenantInfo;
    }

    private sealed class AibTenant : IGTenant
    {
        public string Lic { get; }
        public string PT { get; }
        public string Ico { get; }
        public string Tenant { get; }
        public string ResolvedTenant { get; internal set; }

        public AibTenant(DirectoryInfo dir)
        {
            // A folder name without underscores leaves PT and Ico empty, and parts after the third
            // are ignored. Tenant stays empty because this instance describes a folder, not a
            // request.
            var parts = dir.Name.Split('_');
            Lic = parts[0];
            PT = parts.Length > 1 ? parts[1] : string.Empty;
            Ico = parts.Length > 2 ? parts[2] : string.Empty;
            Tenant = string.Empty;
            ResolvedTenant = dir.Name;
        }

        public AibTenant(string tenant)
        {
            if (string.IsNullOrEmpty(tenant))
            {
                Lic = string.Empty;
                PT = string.Empty;
                Ico = string.Empty;
                Tenant = string.Empty;
                ResolvedTenant = string.Empty;
                return;
            }

            var parts = tenant.Split('_');
            Lic = parts[0];
            PT = parts.Length > 1 ? parts[1] : string.Empty;
            Ico = parts.Length > 2 ? parts[2] : string.Empty;
            Tenant = tenant;
            ResolvedTenant = string.Empty;
        }
    }
}
