/*
 * Exposes the server's core administrative operations as external app logic: stored log messages,
 * the archived context of one request, license certificate streams, a ping status report, and
 * per-tenant configuration load and save. Request context lookup goes through AibArchiveDatabase,
 * first for log lines and then for JSON files. Tenant configuration calls pass straight to
 * AibTenantConfigStorage. Ping reports environment data plus the web.config modification time and
 * a cached hash.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Telvovio.App.Interface;
using Telvovio.General.ApplicationInterface;
using Telvovio.General.ApplicationServer;
using Telvovio.General;
using Telvovio.Gdt.Interface;

namespace Telvovio.Aib.Server
{
	public sealed class AibCore : GAppLogicExternal<GAppLogicExternalConfiguration>, IGAibCoreBase, IGAppLogicExternal
	{
		private IGAppMessageStorage AppMessageStorage => GComponentCatalog.Mediate<IGAppMessageStorage>();

		private static IGPathMapper PathMapper => GComponentCatalog.Mediate<IGPathMapper>();
		private IAibConfig AibConfig => GComponentCatalog.Mediate<IAibConfig>();
		private IGLicenseProvider AibLicenseProvider => GComponentCatalog.Mediate<IGLicenseProvider>();

		/// <summary>
		/// The SHA-1 of web.config is computed on the first GetWebConfigHash call and kept for the
		/// life of the process. Later edits to the file therefore do not change it, while the
		/// modification time is re-read on each ping.
		/// </summary>
		private static string WebConfigHash = null;

		protected override GAppLogicExternalConfiguration CreateConfig(IGSystemConfiguration configuration)
		{
			return new GAppLogicExternalConfiguration();
		}

		LoadLogsResponse IGAibCoreBase.LoadLogs(LoadLogsRequest request)
		{
			return new LoadLogsResponse { LogRecords = AppMessageStorage.LoadAll().ToArray() };
		}

		GetRequestContextResponse IGAibCoreBase.GetRequestContext(GetRequestContextRequest request)
		{
			if (request == null)
			{
				throw new GNullReferenceException(24700200, 24700118);
			}

			if (request.RequestID == null)
			{
				throw new GArgumentException(24700198, 24700116);
			}

			// Rejecting the extreme values matters because the archive search adds and subtracts
			// an hour, which would throw outside the DateTime range.
			if (request.EventTime == DateTime.MinValue || request.EventTime == DateTime.MaxValue)
			{
				throw new GArgumentOutOfRangeException(24700199, 24700117);
			}

			// A blank tenant returns a single message line with no streams instead of searching.
			if (string.IsNullOrWhiteSpace(request.Tenant))
			{
				return new GetRequestContextResponse(new[] { "Proveďte prosím povýšení modulů na 41ADM0552521X31 nebo 41ADX0552521X32, případně novější" }, null, Array.Empty<string>());
			}

			var lines = AibArchiveDatabase.FindLogLines(request.RequestID, request.EventTime, request.Tenant);

			// When log lines were found, JSON files are searched only in that day's directory;
			// otherwise every candidate day directory is searched. The query is deferred, so each
			// consumer below runs the search again.
			var streams =
				(lines.Exists ? AibArchiveDatabase.FindLogFiles(request.RequestID, lines.Directory, request.Tenant) : AibArchiveDatabase.FindLogFiles(request.RequestID, request.EventTime, request.Tenant))
				.Select(obj =>
				{
					var f = new FileInfo(obj.File);
					return new GTransportStream(obj.File, f.Name, true, false);
				});

			return new GetRequestContextResponse(lines.Lines, GTransportStreams.Create("ttag", "iid", streams), streams.Select(s => s.ShortName).ToArray());
		}

		LoadLicenseCertificate.Response IGAibCoreBase.LoadLicenseCertificate(LoadLicenseCertificate.Request request)
		{
			var paths = AibLicenseProvider.GetCertificatePaths();

			return new LoadLicenseCertificate.Response
			{
				Streams = GTransportStreams.Create(paths, false)
			};
		}

		GAibPingResponse IGAppLogicExternal.Ping(GAibPingRequest request)
		{
			return new GAibPingResponse(new[]
			{
				new GAibPingResponse.StatusItem("Sysinfo.OSVersion", Environment.OSVersion.ToString()),
				new GAibPingResponse.StatusItem("Sysinfo.Is64BitOperatingSystem", Environment.Is64BitOperatingSystem.ToString()),
				new GAibPingResponse.StatusItem("Sysinfo.Is64BitProcess", Environment.Is64BitProcess.ToString()),
				new GAibPingResponse.StatusItem("Sysinfo.Framework", AibSystemInfoPrinter.GetRunningFrameworkVersion()),
				new GAibPingResponse.StatusItem("AIB.CoreVersion", "18.2.2025"),
				new GAibPingResponse.StatusItem("AIB.SystemProxyPassword", GetSystemProxyPasswordStatus()),
				new GAibPingResponse.StatusItem("AIB.WebConfigModified", GetWebConfigModified()),
				new GAibPingResponse.StatusItem("AIB.WebConfigHash", GetWebConfigHash()),
			});
		}

		private static FileInfo WebConfigPath => new FileInfo(PathMapper.GetAbsolutePath("web.config"));

		public static string GetWebConfigModified()
		{
			// Formatted with the current culture's general date pattern, so the text depends on
			// the server locale.
			return WebConfigPath.LastWriteTime.ToString(CultureInfo.CurrentCulture.DateTimeFormat);
		}

		public static string GetWebConfigHash()
		{
			if (WebConfigHash == null)
			{
				using (FileStream fs = File.OpenRead(WebConfigPath.FullName))
				{
					using (var sha1 = SHA1.Create())
					{
						WebConfigHash = Convert.ToBase64String(sha1.ComputeHash(fs));
					}
				}
			}

			return WebConfigHash;
		}

		private string GetSystemProxyPasswordStatus()
		{
			// Password existence is reported only for the two proxy types that carry credentials.
			// Any other type yields "---".
			switch (AibConfig.SystemProxyType)
			{
				case GProxyType.CustomWithCredentials:
				case GProxyType.SystemWithCredentials:

					return AibConfig.SystemProxyPassword.Exists ? "true" : "false";
			}

			return "---";
		}

		AibCoreConfig.LoadConfig.Response IGAibCoreBase.LoadConfig(AibCoreConfig.LoadConfig.Request request)
		{
			return AibTenantConfigStorage.Load(request);
		}

		AibCoreConfig.SaveConfig.Response IGAibCoreBase.SaveConfig(AibCoreConfig.SaveConfig.Request request)
		{
			var version = AibTenantConfigStorage.Save(request);
			// Success is always true here; a failure inside Save surfaces as an exception instead.
			return new AibCoreConfig.SaveConfig.Response { Version = version, Success = true };
		}

		AibCoreConfig.LoadTenants.Response IGAibCoreBase.LoadTenants(AibCoreConfig.LoadTenants.Request request)
		{
			return AibTenantConfigStorage.LoadTenants(request);
		}
	}
}
