using System.Diagnostics;
using Telvovio.General;
using Telvovio.App.Interface;
using Telvovio.General.ApplicationInterface;
namespace Telvovio.Aib.Server {
	/// <summary>
	/// Aib service is reentrant
	/// - Request is cached till end of asynchronous response is running
	/// - Common method can operate with request to get customer information for logging or other request related tasks 
	/// </summary>
	public interface IAibCallContext : IGHandlerRequest {
		int ProtocolVersion { get; }
		IGHttpContextAdapter HttpContextAdapter { get; }
		IGTenant Tenant { get; }
		Activity AibActivity { get; }
		AibModuleAttribute Identifier { get; }
		string SoapMethodName { get; }
		AibModules Module { get; }

		void BindRequest(AibModuleAttribute moduleIdentifier, string revize, string methodName);
		IAibCallContext BindOldRequest(AibModuleAttribute moduleIdentifier, string methodName);

		void EndRequest();
		void Fail();
	}
}
