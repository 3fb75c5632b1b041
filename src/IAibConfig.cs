using Telvovio.General;

namespace Telvovio.Aib.Server {
	public interface IAibConfig {
		bool WriteResponseRequestID { get; }

		string LogFolder { get; }

		GWebAccessModes Mode { get; }

		/// <summary>
		/// Sliding zone for current request in minutes. Cache is dropped on
		/// garbage collector predictor whenever request is unused and associated
		/// cache is not empty.
		///
		/// Pool is represented by shared web-service apis
		/// </summary>
		int SlidingCacheMinutes { get; }

		string WhitelistPath { get; }
		IPasswordSecret SystemProxyPassword { get; }
		GProxyType SystemProxyType { get; }
		string SystemProxyUserName { get; }
		string SystemProxyUrl { get; }
		string SystemProxyScheme { get; }
		int StorageLogsLimit { get; }
		string TenantDir { get; }
		string DefaultTenant { get; }
	}
}
