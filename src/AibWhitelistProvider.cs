/*
 * Decides whether an outbound URL may be accessed. Every URL passes unless the configured mode is
 * WhiteListForbidden. In that mode the URL must start with a whitelist file entry and have the
 * same authority as that entry. The config is resolved and the file reread on every check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telvovio.General;

namespace Telvovio.Aib.Server {
	public sealed class AibWhitelistProvider : IGWhitelistProvider {

		private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();
		private IAibConfig AibConfig => GComponentCatalog.Mediate<IAibConfig>(false);

		bool IGWhitelistProvider.IsAllowed(string url) {
			if (AibConfig.Mode != GWebAccessModes.WhiteListForbidden) return true;
			return IsAllowedByWhiteList(url);
		}

		private bool IsAllowedByWhiteList(string url) {
			return IsAllowedIn(url, FileWhitelist());
		}

		private bool IsAllowedIn(string url, IEnumerable<string> whitelist) {
			return whitelist.Any(wlUrl => IsPartialMatch(wlUrl, url));
		}

		private bool IsPartialMatch(string wlUrl, string url) {
			return url.StartsWith(wlUrl) && url.Length > 8
				&& Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && Uri.TryCreate(wlUrl, UriKind.Absolute, out Uri wlUri)
				&& uri.Authority == wlUri.Authority;
		}

		/// <summary>
		/// With no path configured the list is empty, so in forbidden mode every URL is rejected; a
		/// configured but missing file throws instead.
		/// </summary>
		private IEnumerable<string> FileWhitelist() {

			string whitelistFilepath = AibConfig.WhitelistPath;

			// Check if WhitelistFile needs to be loaded
			if (string.IsNullOrEmpty(whitelistFilepath))
				return Enumerable.Empty<string>();

			if (!File.Exists(whitelistFilepath)) {
				throw new Exception("AIB Whitelist provider - file: " + whitelistFilepath + " not found");
			}

			Logger.Debug("Loading whitelist from: {fileName}", whitelistFilepath);
			// Read Whitelisted Urls
			return File.ReadLines(whitelistFilepath).Where(line => IsAcceptedLine(line));
		}

		/// <summary>
		/// Blank lines and lines whose first character is '#' are skipped; a '#' after leading
		/// spaces keeps the line.
		/// </summary>
		private bool IsAcceptedLine(string line) {
			return !string.IsNullOrWhiteSpace(line)
					&& !line.StartsWith("#");
		}
	}
}
