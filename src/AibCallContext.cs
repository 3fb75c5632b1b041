/*
 * Holds the per-request state of one server call and the logging and tracing scope around it. The
 * constructor reads identification headers, resolves the tenant, numbers the request, pushes NLog
 * scope properties and starts an activity. BindRequest or BindOldRequest then attaches the module
 * and method, checks the license and echoes the request ID. Fail may mark the call failed.
 * EndRequest logs the duration and unwinds the pushed scopes in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Telvovio.App.Interface;
using Telvovio.Diagnostics;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;
using Newtonsoft.Json;
using NLog;

namespace Telvovio.Aib.Server
{
	public sealed class AibCallContext : IAibCallContext, IGHandlerRequest
	{
		/// <summary>
		/// Set only by Fail. EndRequest reads it to choose the Error or Info level for the TRACES
		/// duration entry.
		/// </summary>
		private bool Failed = false;
		private readonly Stopwatch Ellapsed;

		private readonly string Revize;
		private readonly string Profile;
		private readonly string AibRevize;

		private static IAibConfig AibConfig => GComponentCatalog.Mediate<IAibConfig>();

		// #45177 Normálně se nastavuje v konstruktoru, ale je potřeba pro testy v unníi aibserver
		private bool NewConnector = true;

		public int ProtocolVersion { get; }
		public IGTenant Tenant { get; }

		public string RequestID { get; }
		private static int _RequestNr;

		private readonly int RequestNr;
		private readonly string InstanceID;
		private readonly string IxsRef;
		private readonly string IxsFun;
		private readonly string LogPorCislo;

		private readonly IGLogger TRACES;
		private readonly IGLogger Logger;

		public Activity AibActivity { get; }
		/// <summary>
		/// Every scope pushed by the constructor and by BindRequest is kept here, so EndRequest can
		/// dispose them all with the last pushed first.
		/// </summary>
		private readonly Stack<IDisposable> LogScopeContexts = new Stack<IDisposable>(3);

		public AibModuleAttribute Identifier { get; private set; }
		public AibModules Module => Identifier?.AibModule ?? AibModules.Undefined;

		private string Faze { get; set; }

		public string SoapMethodName { get; private set; }

		void IAibCallContext.Fail()
		{
			AibActivity?.SetStatus(ActivityStatusCode.Error);
			Failed = true;
		}

		// ReSharper disable once InconsistentNaming
		private static IGSystemConfiguration SystemConfiguration => GComponentCatalog.Mediate<IGSystemConfiguration>();

		public AibCallContext(IGHttpContextAdapter httpContextAdapter)
		{
			Ellapsed = Stopwatch.StartNew();
			TRACES = GLogManager.TRACES;
			Logger = GLogManager.CurrentClassLogger();

			AibRevize = SystemConfiguration.GetSystemParameter("Revize", "--IDS02--");

			HttpContextAdapter = httpContextAdapter;

			// An interlocked increment of the process-wide counter gives each context a distinct
			// sequence number under concurrent requests. The counter wraps to negative values
			// after int.MaxValue.
			RequestNr = Interlocked.Increment(ref _RequestNr);
			// A fresh GUID is generated only when the x-telvovio-id header is null or empty.
			RequestID = GetSafeHeader("x-telvovio-id", () => Guid.NewGuid().ToString());
			LogPorCislo = GetSafeHeader("x-telvovio-logporcislo", () => "---");
			IxsRef = GetSafeHeader("x-telvovio-ixsref", () => "---");
			IxsFun = GetSafeHeader("x-telvovio-ixsfun", () => "---");
			Revize = GetSafeHeader("x-telvovio-revize", () => "---");
			Profile = GetSafeHeader("x-telvovio-profile", () => "---");
			InstanceID = GetSafeHeader("x-telvovio-instance-id", () => string.Empty);
			// A non-numeric G-Proto2 header makes int.Parse throw, so construction fails. An
			// absent header gives version 0.
			ProtocolVersion = int.Parse(GetSafeHeader("G-Proto2", () => "0"));

			LogScopeContexts.Push(ScopeContext.PushProperty("LogFolder", AibConfig.LogFolder));

			Tenant = GAibTenantResolver.ResolveTenant(GetSafeHeader("x-telvovio-tenant", () => string.Empty));

			// Used only for logging and scope properties. A blank requested tenant maps to the
			// general log folder, and any other tenant maps to TenantDir combined with the
			// resolved tenant name.
			var resolvedTenantDir = string.IsNullOrWhiteSpace(Tenant.Tenant) ? AibConfig.LogFolder : System.IO.Path.Combine(AibConfig.TenantDir, Tenant.ResolvedTenant);

			if (!ScopeContext.TryGetProperty("LogFolder", out var _))
			{
				LogScopeContexts.Push(ScopeContext.PushProperty("LogFolder", AibConfig.LogFolder));
			}

			Logger.Info("🔌 [{RequestNr}] [{RequestID}] Tenant switch {TenantRequest} => {ResolvedTenant}({ResolvedTenantDir})", RequestNr, RequestID, Tenant.Tenant, Tenant.ResolvedTenant, resolvedTenantDir);

			LogScopeContexts.Push(ScopeContext.PushProperties(new Dictionary<string, object>
			{
				{ "ProtocolVersion", ProtocolVersion },
				{ "tenant", Tenant.Tenant },
				{ "resolved_tenant", Tenant.ResolvedTenant },
				{ "lic", Tenant.Lic },
				{ "ico", Tenant.Ico },
				{ "resolvedTenantDir", resolvedTenantDir },
				{ "logporcislo", LogPorCislo },
				{ "ixs_ref", IxsRef },
				{ "ixs_fun", IxsFun },
				{ "request_id", RequestID },
				{ "request_nr", RequestNr },
				{ "revize_aib", AibRevize },
				{ "profile", Profile },
				{ "instance_id", InstanceID },
			}));

			Logger.Info("🔌 Tenant switched {TenantRequest} => {ResolvedTenant}({ResolvedTenantDir})", Tenant.Tenant, Tenant.ResolvedTenant, resolvedTenantDir);

			// Activity creation may yield null, which is why every use of AibActivity is
			// null-conditional.
			AibActivity = GTelemetry.CurrentClassTracer().CreateActivity("AIB Request", ActivityKind.Internal);
			AibActivity?.AddTag("c.tenant", Tenant.Tenant);
			Logger.Info("BeginRequest request_nr={requestNr}+request_id={requestID}+logporcislo={logporcislo}, source-url: {url}, source-ip:{ip}, tenant:{tenant}", RequestNr, RequestID, LogPorCislo, HttpContextAdapter.GetMetadata(HttpMetadata.Referer), HttpContextAdapter.GetMetadata(HttpMetadata.UserHostAddress), Tenant.ResolvedTenant);
		}

		public void BindRequest(AibModuleAttribute moduleIdentifier, string revize, string methodName)
		{
			Identifier = moduleIdentifier;

			// #44770
			if (string.IsNullOrEmpty(Faze) && revize != "---")
			{
				Faze = revize;
			}

			SoapMethodName = methodName;

			Logger.Info("Identifikace submodulu: {moduleIdentifier}", moduleIdentifier);
			Logger.Trace("Request.Method: {module}", $"{moduleIdentifier.AibModule}/{methodName}");
			Logger.Trace("Request.IxsRef: {ixs_ref}", IxsRef ?? "---");
			Logger.Trace("Request.IxsFun: {ixs_fun}", IxsFun ?? "---");
			Logger.Trace("Request.Faze:   {faze}", Faze);
			Logger.Trace("Request.Revize: {revize}", Revize);
			LogScopeContexts.Push(ScopeContext.PushProperties(new Dictionary<string, object>
				{
					{ "faze", Faze },
					{ "revize", Revize },
					{ "module", moduleIdentifier.AibModule },
					{ "method_name", methodName },
				}));

			// These tags go on the ambient Activity.Current, which is not necessarily AibActivity.
			if (Activity.Current != null)
			{
				Activity.Current.DisplayName = $"{moduleIdentifier.AibModule}/{methodName}";
				Activity.Current.AddTag("aib.pol_ppol", $"{moduleIdentifier.Pol}.{moduleIdentifier.PPol}");
				Activity.Current.AddTag("aib.revize", AibRevize);
				Activity.Current.AddTag("aib.request_revize", revize);
			}

			// If the license check throws, the response header below is not set. The scopes pushed
			// above still stay on the stack for EndRequest.
			AibLicenseProvider.CheckLicenseOnAib(moduleIdentifier, this);

			HttpContextAdapter.SetResponseHeader("x-telvovio-id", RequestID);
		}

		void IAibCallContext.EndRequest()
		{
			Ellapsed.Stop();
			Logger.Info("EndRequest request_nr={requestNr}+request_id={requestID}, {secs}sec(s), tenant:{tenant}", RequestNr, RequestID, Ellapsed.Elapsed.TotalSeconds, Tenant);

			// Only calls bound through BindOldRequest write the elapsed seconds to TRACES.
			if (Failed)
			{
				// #46609 Z důvodu zpětné kompatibility s Connectorem na totaly kontrolujeme
				// jestli je toto volání z connectoru(zabráníme duplikaci)
				if (!NewConnector)
				{
					TRACES.Error(Ellapsed.Elapsed.TotalSeconds.ToString());
				}
			}
			else
			{
				// #46609 Z důvodu zpětné kompatibility s Connectorem na totaly kontrolujeme
				// jestli je toto volání z connectoru(zabráníme duplikaci)
				if (!NewConnector)
				{
					TRACES.Info(Ellapsed.Elapsed.TotalSeconds.ToString());
				}
			}

			AibActivity?.Dispose();

			// Scopes pop in LIFO order, so the method scopes from BindRequest are disposed before
			// the tenant scopes from the constructor.
			while (LogScopeContexts.Count > 0)
			{
				LogScopeContexts.Pop().Dispose();
			}

			// Clears whatever remains in the ambient scope context after the owned scopes are
			// disposed.
			ScopeContext.Clear();
		}

		public IGHttpContextAdapter HttpContextAdapter { get; }

		private string GetSafeHeader(string header, Func<string> defaultValue)
		{
			var value = HttpContextAdapter.GetRequestHeader(header);

			// The default delegate runs only when the header is null or empty.
			return string.IsNullOrEmpty(value) ? defaultValue() : value;
		}

		// #46609
		public IAibCallContext BindOldRequest(AibModuleAttribute moduleIdentifier, string methodName)
		{
			// Clearing NewConnector makes EndRequest write the TRACES entry. The bind then uses
			// the "---" placeholder, which never sets Faze.
			NewConnector = false;
			BindRequest(moduleIdentifier, "---", methodName);
			return this;
		}
	}
}
