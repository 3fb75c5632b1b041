/*
 * Declares the lookup surface for AIB dispatch: the dispatch records, modules taken from asmx file
 * names, and finding a module identifier by module value or connector type.
 */
using System;
using System.Linq;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Aib.Server {
	public interface IAibDispatchCatalog {
		AibDispatchRecord[] DispatchRecords { get; }
		/// <summary>
		/// Modules from asmx file names
		/// </summary>
		AibModuleAttribute[] AsmxModules { get; }
		AibModuleAttribute FindAsmxModuleIdentifier(AibModules aibModule);
		AibModuleAttribute FindModuleIdentifierByType(Type connectorType);
	}
}
