/*
 * Serves one AIB call through the application server and writes either a streamed response or a
 * JSON error. ProcessRequest first runs the permission delegate and then hands off to
 * HandleAppServerRequest. That method reads the multipart input, gets a method invoker from the
 * first application holder and invokes it. It then writes the result and archives the request and
 * response files. Exceptions are caught and turned into an error response and a null result, and
 * ProcessRequest marks the call context failed for a null result, a method exception or a denied
 * call. Only the MultipartOutputStreaming protocol is handled when reading and writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Telvovio.App.Core;
using Telvovio.App.Interface;
using Telvovio.App.Interface.GProtocols;
using Telvovio.App.Server;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;
using GAibErrorCode = Telvovio.App.Interface.GProtocols.GAibErrors;

namespace Telvovio.Aib.Server {
	public sealed class AibHandler : GAppServerAbstractHandler {
		private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();
		/// <summary>
		/// Resolved from the component catalog on every access, not cached.
		/// </summary>
		private IGAppServerContext AppServerContext => GComponentCatalog.Mediate<IGAppServerContext>();

		private static IGSystemConfiguration SystemConfiguration => GComponentCatalog.Mediate<IGSystemConfiguration>();
		/// <summary>
		/// Read from system configuration on each access with an empty default; it is sent as the
		/// x-telvovio-revize header on successful responses.
		/// </summary>
		private string Revize => SystemConfiguration.GetSystemParameter("Revize", string.Empty);

		public readonly IAibCallContext AibContext;
		/// <summary>
		/// Permission check run once per request against the call context; false produces a 401
		/// without touching the application.
		/// </summary>
		private readonly Func<IAibCallContext, bool> IsAllowed;

		public AibHandler(IAibCallContext aibContext, Func<IAibCallContext, bool> isAllowed) : base(aibContext.HttpContextAdapter, aibContext) {
			AibContext = aibContext;
			IsAllowed = isAllowed;
		}

		protected override void ProcessRequest(IGHttpContextAdapter adapter, ref IGHandlerRequest request) {
			AibContext.AibActivity?.AddTag("rpc.request_id", request.RequestID);
			AibContext.AibActivity?.AddTag("rpc.protocol", Protocol);
			// All three failure outcomes (denied, null output from a caught exception, method
			// exception text) call Fail so the context records the call as failed.
			if (IsAllowed(AibContext)) {
				InvokeMethodOutput methodOutput = HandleAppServerRequest(adapter, request);
				if (methodOutput == null) {
					GLogManager.SIEM.Fatal("AIB error-no-response (licence, wrong package,...)");
					AibContext.Fail();
				} else if (methodOutput.ExceptionText != null) {
					AibContext.Fail();
				}
			} else {
				AibContext.Fail();
				WriteErrorResponse(adapter, ResponseStatusCodes.Unauthorized, "Unauthorized", GAibErrorCode.UnauthorizedAccess, request);
			}
		}


		/// <summary>
		/// Returns the invoker's output, including when it carries exception text, and returns null
		/// only when an exception escaped; an error response is already written in both failure
		/// paths.
		/// </summary>
		private InvokeMethodOutput HandleAppServerRequest(IGHttpContextAdapter adapter, IGHandlerRequest request) {
			try {
				GApplicationHolder applicationHolder = AppServerContext.ApplicationHolders[0];

				InvokeMethodInput2 convertedModelInput = ReadAibRequest(adapter, request, applicationHolder);

				// Log entries written for the rest of this request carry the application name and
				// protocol; the scope handle is kept on LogScopeContexts.
				this.LogScopeContexts.Push(NLog.ScopeContext.PushProperties(new[] {
					new KeyValuePair<string, object>("app_name", applicationHolder.ApplicationName),
					new KeyValuePair<string, object>("protocol", convertedModelInput.Protocol)
				}));

				// USE METHOD INVOKER
				IMethodInvoker methodInvoker = GetMethodInvoker(applicationHolder, convertedModelInput, AibContext);


				InvokeMethodOutput invokeMethodOutput = methodInvoker.InvokeMethod(new InvokeMethodInput {
					BinaryRequest = convertedModelInput.BinaryRequest,
					LogRequest = applicationHolder.ApplicationConfig.LogRequests,
					LogResponse = applicationHolder.ApplicationConfig.LogResponses,
					Protocol = convertedModelInput.Protocol
				});

				// Output stream names come from the invoker's AfterInvoke extension after the
				// call; because of the as-cast, a non-string[] result becomes null.
				string[] outputStreams = GetOutputStreams(methodInvoker);

				if (invokeMethodOutput.ExceptionText == null) {
					Activity.Current?.SetStatus(ActivityStatusCode.Ok);
					WriteResponse(adapter, invokeMethodOutput, outputStreams, request);
					GLogManager.TRACES.Info("{totalSeconds}", TotalSeconds);
				} else { // handle method exception
					Activity.Current?.SetStatus(ActivityStatusCode.Error);
					Logger.Error("[{appName}] Dispatch error: {exceptionText}", applicationHolder.ApplicationName, invokeMethodOutput.ExceptionText);
					GLogManager.TRACES.Error("{totalSeconds}", TotalSeconds);
				}

				// Archiving runs for both success and method exceptions, before any error response
				// is written.
				GFileArchiver.StoreRequestResponseFiles(applicationHolder, adapter, AibContext, this, invokeMethodOutput, AibContext.Identifier.AibModule.ToString());

				if (invokeMethodOutput.ExceptionText != null) {
					// A method exception becomes a 500 whose body is the exception text and whose
					// x-telvovio-error header is derived from that text.
					WriteErrorResponse(adapter, ResponseStatusCodes.InternalServerError, invokeMethodOutput.ExceptionText, GetAibError(invokeMethodOutput), request);
				}
				return invokeMethodOutput;
			} catch (Exception ex) {
				Activity.Current?.SetStatus(ActivityStatusCode.Error);
				Logger.Error(ex, "[{RequestId}]", request.RequestID);
				// Any exception from reading, invoker lookup, invocation or writing lands here,
				// including NotSupportedException and GNotImplementedException thrown by the
				// helpers.
				WriteErrorResponse(adapter, ResponseStatusCodes.InternalServerError, RequestID, GetAibError(ex), request);
			}
			return null;
		}

		/// <summary>
		/// Text containing the marker "[Telvovio.Aib.Server.24700001]" maps to AibEventException;
		/// anything else, including a null exception or message, maps to UnspecifiedError because
		/// the null-conditional chain compares to true.
		/// </summary>
		private static GAibErrorCode GetAibError(Exception ex) {
			if (ex?.Message?.Contains($"[{nameof(Telvovio)}.{nameof(Aib)}.{nameof(Server)}.24700001]") == true) {
				return GAibErrorCode.AibEventException;
			} else {
				return GAibErrorCode.UnspecifiedError;
			}
		}

		private static GAibErrorCode GetAibError(InvokeMethodOutput methodOutput) {
			if (methodOutput.ExceptionText?.Contains($"[{nameof(Telvovio)}.{nameof(Aib)}.{nameof(Server)}.24700001]") == true) {
				return GAibErrorCode.AibEventException;
			} else {
				return GAibErrorCode.UnspecifiedError;
			}
		}

		/// <summary>
		/// Invokers without the IMethodInvoker2 extension support yield an empty list rather than
		/// null.
		/// </summary>
		private static string[] GetOutputStreams(IMethodInvoker methodInvoker) {
			if (methodInvoker is IMethodInvoker2 methodInvoker2) {
				return methodInvoker2.ExecuteExtension("AfterInvoke", null) as string[];
			} else {
				return Array.Empty<string>();
			}
		}

		/// <summary>
		/// The call context itself is passed as the request object. The BeforeInvoke extension
		/// receives the parsed form-data files so the invoker sees them before InvokeMethod runs.
		/// </summary>
		private IMethodInvoker GetMethodInvoker(GApplicationHolder applicationHolder, InvokeMethodInput2 methodInput, IGHandlerRequest request) {
			if (applicationHolder.Application is IApplication2 application2) {
				return application2.GetMethodInvoker2(
							new ExtensionAttribute("RequestObject", request),
							new ExtensionAttribute("SetRequestId", request.RequestID),
							new ExtensionAttribute("BeforeInvoke", methodInput.Files));
			} else {
				throw new GNotImplementedException(24700201, 24700119);
			}
		}


		/// <summary>
		/// The GStreamedFileProcessor result supplies the protocol, the form-data files and the
		/// stream names for the invocation input; any other handler protocol throws.
		/// </summary>
		private InvokeMethodInput2 ReadAibRequest(IGHttpContextAdapter adapter, IGHandlerRequest request, GApplicationHolder applicationHolder) {
			if (Protocol == Core.Protocols.MultipartOutputStreaming) {
				Stream inputStream = adapter.GetInputStream();
				var result = new GStreamedFileProcessor(applicationHolder.ApplicationName, request.RequestID).ParseStream(inputStream);

				return new InvokeMethodInput2(
					protocol: result.Protocol,
					files: result.FormData,
					streamNames: result.StreamNames);
			} else {
				throw new NotSupportedException($"Unhandled AIB-protocol: {Protocol}");
			}
		}

		private void WriteResponse(IGHttpContextAdapter adapter, InvokeMethodOutput invokeMethodOutput, string[] outputStreams, IGHandlerRequest request) {
			if (Protocol == Core.Protocols.MultipartOutputStreaming) {
				// The transport is disposed as soon as the response has been written.
				using (var outputStreamTransport = GTransportStreams.Create(outputStreams, true)) {
					adapter.WriteResponseWithStreams(invokeMethodOutput, outputStreamTransport, AdapterOption.Header("x-telvovio-id", request.RequestID), AdapterOption.Header("x-telvovio-revize", Revize));
				}
			} else {
				throw new NotSupportedException($"AIB-Not supported protocol: {Protocol}");
			}
		}

		/// <summary>
		/// The body is msg encoded as UTF-8 under an application/json content type. For example, an
		/// unauthorized call sends status 401 with the header x-telvovio-error set to the integer
		/// of UnauthorizedAccess and both IIS options false; only a 500 sets TrySkipIisCustomErrors
		/// and ClearError to true.
		/// </summary>
		private void WriteErrorResponse(IGHttpContextAdapter adapter, ResponseStatusCodes responseStatusCode, string msg, GAibErrorCode aibError, IGHandlerRequest request) {
			adapter.WriteResponseWithContentType("application/json", Encoding.UTF8.GetBytes(msg),
				AdapterOption.Header("x-telvovio-id", request.RequestID),
				AdapterOption.Header("x-telvovio-error", ((int)aibError).ToString()),
				AdapterOption.Option("ResponseStatusCode", (int)responseStatusCode),
				AdapterOption.Option("TrySkipIisCustomErrors", responseStatusCode == ResponseStatusCodes.InternalServerError),
				AdapterOption.Option("ClearError", responseStatusCode == ResponseStatusCodes.InternalServerError)
				);
		}
	}
}
