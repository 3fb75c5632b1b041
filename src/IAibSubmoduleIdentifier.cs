using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Aib.Server {
	/// <summary>
	/// Service interface derived module context identifier. Method reacts on a module/submodule when handle unforseen circumstances such as delivery 
	/// 
	/// Implementing class must respect different signatures in versions/namespaces
	/// </summary>
	public interface IAibSubmoduleIdentifier {
		AibModules Module { get; }
	}
}
