/*
 * Holds, without allowing later change, the module attribute, the service type and the
 * compatibility resolver of one dispatchable module. The system info printer finds these records
 * by Module.AibModule.
 */
using System;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Aib.Server {

    public sealed class AibDispatchRecord
    {
        public readonly AibModuleAttribute Module;

        public readonly Type ServiceType;

        public readonly IGAibCompatibilityResolver CompatibilityResolver;

        public AibDispatchRecord(AibModuleAttribute moduleIdentifier, Type serviceType,
            IGAibCompatibilityResolver compatibilityResolver)
        {
            Module = moduleIdentifier;
            ServiceType = serviceType;
            CompatibilityResolver = compatibilityResolver;
        }
    }
}
