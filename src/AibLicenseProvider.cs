/*
 * Decides whether a module call is licensed by reading license certificate PDF files from the
 * tenant folder and the tenant root. CheckLicenseOnAib asks the registered IGLicenseProvider and
 * throws GException 24700001 when the call is not licensed. The check finds the certificate item
 * whose pol and ppol match the module's Pol and PPol, and caches that item per tenant and module
 * in MemoryCache.Default with a sliding expiry. The item is accepted when the current local time
 * lies within its dat_od to dat_do range. The export utility module always passes without a
 * certificate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;
using Telvovio.Gdt.Interface;
using Telvovio.Gdt.Server;

namespace Telvovio.Aib.Server
{
    /// <summary>
    /// provides utility methods for license management in AIBGate
    /// </summary>
    public sealed class AibLicenseProvider : IGLicenseProvider
    {
        private static IGLicenseProvider LicenseProvider => GComponentCatalog.Mediate<IGLicenseProvider>();

        private static IAibConfig AibConfig => GComponentCatalog.Mediate<IAibConfig>();

        public static void CheckLicenseOnAib(AibModuleAttribute moduleIdentifier, IAibCallContext aibCallContext)
        {
            // The provider comes from the component catalog, so this check goes through whichever
            // IGLicenseProvider is registered there, not necessarily this class.
            if (!LicenseProvider.IsAibModuleCallLicensed(moduleIdentifier, aibCallContext.Tenant))
            {
                // Tags the current tracing activity, if there is one, with c.licensed set to false
                // before the exception is thrown.
                System.Diagnostics.Activity.Current?.AddTag("c.licensed", false);
                GLogManager.LICENSE.Error("Call IS NOT licensed - {ModuleIdentifier}", moduleIdentifier);
                throw new GException(24700001, 24700001, moduleIdentifier);
            }

            GLogManager.LICENSE.Trace("Call licensed - {ModuleIdentifier}", moduleIdentifier);
        }

        string[] IGLicenseProvider.GetCertificatePaths()
        {
            // For a null tenant FindPdfCertificates searches the tenant root alone, so this returns
            // the root's certificate, if there is one.
            return FindPdfCertificates(null).ToArray();
        }

        bool IGLicenseProvider.IsAibModuleCallLicensed(AibModuleAttribute aibModuleAttribute, IGTenant tenant)
        {
            if (aibModuleAttribute.AibModule == AibModules.ExportUtility)
            {
                // the export utility needs no license
                return true;
            }

            // A null result means that no found certificate had an item with a matching pol and
            // ppol.
            var certificatePolozkaDto = GetLicenseCertificate(tenant, aibModuleAttribute);
            if (certificatePolozkaDto == null)
            {
                GLogManager.LICENSE.Trace("Položka {Connector} certifikátu nenalezena", aibModuleAttribute);
                return false;
            }

            var now = DateTime.Now;
            if (!IsValidLicense(now, certificatePolozkaDto))
            {
                GLogManager.LICENSE.Trace("Položka {Connector} certifikátu NENÍ platná [{Od} - {Do}]", aibModuleAttribute,
                    certificatePolozkaDto.dat_od,
                    certificatePolozkaDto.dat_do);
                return false;
            }

            GLogManager.LICENSE.Trace("Položka {Connector} certifikátu JE platná [{Od} - {Do}]", aibModuleAttribute,
                certificatePolozkaDto.dat_od, certificatePolozkaDto.dat_do);
            return true;
        }

        private IEnumerable<GLicencniBalikDto> LoadLicenseCertificates(IGTenant tenant)
        {
            var licensePaths = FindPdfCertificates(tenant);
            var fileContents = licensePaths.Select(licencePath =>
                GLicencniBalik.ReadContent(licencePath));
            var otevreneBaliky = fileContents.Select(content => GLicencniBalik.ReadObject(content));
            return otevreneBaliky;
        }

        private GLicencniBalikPolozkaDto GetLicenseCertificate(IGTenant tenant,
            AibModuleAttribute aibModuleAttribute)
        {
            // With Pol 3, PPol 12 and tenant "A_B", the key is "AIB.Cache.License.A_B.3.12". The
            // tenant segment uses the original header text, not the resolved folder name.
            var moduleKey = $"{aibModuleAttribute.Pol}.{aibModuleAttribute.PPol}";
            var key = (tenant == null) ? $"AIB.Cache.License.{moduleKey}" : $"AIB.Cache.License.{tenant.Tenant}.{moduleKey}";

            // On a cache miss the factory reads certificates lazily in search order and takes the
            // first matching item. The tenant root certificate is therefore read only if the
            // tenant folder certificate has no match.
            return GCache.GetOrAdd(System.Runtime.Caching.MemoryCache.Default, key, PDFLock,
                () => (LoadLicenseCertificates(tenant)
                        .SelectMany(certifikat => certifikat.Polozky)
                        .FirstOrDefault(polozka => IsMatch(polozka, aibModuleAttribute))),
                () => new System.Runtime.Caching.CacheItemPolicy
                    {SlidingExpiration = new TimeSpan(0, AibConfig.SlidingCacheMinutes, 0)});
        }

        private bool IsValidLicense(DateTime now, GLicencniBalikPolozkaDto polozka)
        {
            var validFrom = polozka.dat_od;
            var validTo = polozka.dat_do;
            // Both bounds are inclusive and are compared with local time.
            return (now >= validFrom && (now <= validTo));
        }

        private bool IsMatch(GLicencniBalikPolozkaDto polozka, AibModuleAttribute moduleIdentifier)
        {
            // pol and ppol go through Convert.ToInt32, so a value that cannot be converted to an
            // integer throws here.
            return (Convert.ToInt32(polozka.pol) == moduleIdentifier.Pol
                    && Convert.ToInt32(polozka.ppol) == moduleIdentifier.PPol);
        }

        private  IEnumerable<string> FindPdfCertificates(IGTenant tenant)
        {
            if (tenant == null)
                return new[] { FindSinglePdfCertificate(AibConfig.TenantDir) }.Where(p => p != null);

            // A null tenant searches the tenant root alone. Otherwise the tenant's own folder is
            // searched first, then the tenant root. Each path
            // contributes at most one file, and missing folders are skipped. With an empty
            // ResolvedTenant, Path.Combine returns the root itself, so the root appears in both
            // entries.
            return new[]
            {
                (Path.Combine(AibConfig.TenantDir, tenant.ResolvedTenant)),
                (AibConfig.TenantDir)
            }
                .Select(path => FindSinglePdfCertificate(path))
                .Where(p => p != null);
        }

        private string FindSinglePdfCertificate(string path)
        {
            var di = new DirectoryInfo(path);
            if (di.Exists)
            {
                // Only top-level .pdf files whose names start with "Licencni_certifikat_" qualify.
                // When there are several, the first in enumeration order is taken, and that order
                // is not guaranteed to be sorted.
                var pdfFile = di
                    .EnumerateFiles("*.pdf", SearchOption.TopDirectoryOnly)
                    .Where(f => f.Name.StartsWith("Licencni_certifikat_"))
                    .Select(fi => fi.FullName)
                    .FirstOrDefault();
                return pdfFile;
            }

            return null;
        }

        /// <summary>
        /// Passed to GCache.GetOrAdd as the lock for certificate loading. It belongs to each
        /// instance, so separate instances do not share it.
        /// </summary>
        private readonly object PDFLock = new object();
    }
}
