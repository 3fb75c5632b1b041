/*
 * Builds, once per instance, a lookup of AIB connector records and ASMX module attributes found by
 * type discovery, and answers module queries against those fixed arrays. Every connector record
 * gets a compatibility resolver built with the same "*" argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Telvovio.General;
using Telvovio.General.ApplicationInterface;
using Telvovio.General.ApplicationServer;

namespace Telvovio.Aib.Server
{
    public sealed class AibDispatchCatalog : IAibDispatchCatalog
    {
        public AibDispatchCatalog()
        {
            // Both scans run in the constructor, so connectors loaded afterwards are not seen by
            // this instance.
            DispatchRecords = ScanLoadedDlls().ToArray();
            AsmxModules = FindAsmxModules().ToArray();
        }

        AibModuleAttribute IAibDispatchCatalog.FindAsmxModuleIdentifier(AibModules module)
        {
            return AsmxModules.First(r => r.AibModule == module);  /* throws exception if not found */
        }

        /// <summary>
        /// ServiceType must equal the given type exactly, so a base type or interface does not
        /// match; returns null when no record fits, and the first record when several do.
        /// </summary>
        AibModuleAttribute IAibDispatchCatalog.FindModuleIdentifierByType(Type connectorType)
        {
            return DispatchRecords
                .Where(catalogItem => catalogItem.ServiceType == connectorType)
                .Select(catalogItem => catalogItem.Module)
                .FirstOrDefault();
        }

        AibDispatchRecord[] IAibDispatchCatalog.DispatchRecords => DispatchRecords;

        AibModuleAttribute[] IAibDispatchCatalog.AsmxModules => AsmxModules;

        private IEnumerable<AibModuleAttribute> FindAsmxModules()
        {
            // Only attributes from the assembly named exactly Telvovio.Ids2.WsProxy are collected.
            var attributes = GTypeDiscovery.TypeDiscovery<AibModuleAttribute>(
                        asmName => asmName == "Telvovio.Ids2.WsProxy"
                    );

            return attributes.Select(attr => attr.Attribute);
        }

        private IEnumerable<AibDispatchRecord> ScanLoadedDlls()
        {
            return GAibModuleScanner.FindAibConnectors()
                .Select(discovery => new AibDispatchRecord(
                            discovery.Attribute,
                            discovery.Type,
                            new AibCompatibilityResolver("*")
                        )
                );
        }

        private readonly AibDispatchRecord[] DispatchRecords;
        private readonly AibModuleAttribute[] AsmxModules;
    }
}
