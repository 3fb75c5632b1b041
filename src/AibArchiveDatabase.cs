/*
 * Searches an archive of per-tenant, per-day directories for everything recorded about one request
 * ID. Candidate day directories are derived from the event time. Matching lines are read from a
 * log file in each directory, and request and response JSON files are matched by their file names.
 * FindLogLines stops at the first directory that has matching lines, and its Directory can then
 * narrow the JSON search to that one day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Telvovio.General;

namespace Telvovio.Aib.Server
{
	public static class AibArchiveDatabase
	{
		public readonly struct LogFile
		{
			public readonly string File;
			public readonly string Type;

			public LogFile(string file, string type)
			{
				File = file;
				Type = type;
			}
		}

		public struct LogLines : IExistable
		{
			public string[] Lines;
			public string Directory;
			public bool Exists => Lines.Length != 0;
			public static readonly LogLines NotFound = new LogLines { Lines = Array.Empty<string>() };
		}

		/// <summary>
		/// Matched against the full path and unanchored. Group 1 is eight characters before any
		/// separator character, group 2 is the Request or Response kind, group 3 is a 36-character
		/// request ID and group 4 is twenty further characters.
		/// </summary>
		private static readonly Regex ObjectRE = new Regex(@"(.{8}).(Request|Response)-(.{36})-(.{20}).json", RegexOptions.Compiled);
		private static readonly Regex LineRE = new Regex(@"\s\[(.{36})\]\s", RegexOptions.Compiled);

		// ReSharper disable once InconsistentNaming
		private static IGSystemConfiguration SystemConfiguration => GComponentCatalog.Mediate<IGSystemConfiguration>();

		private static string ArchivePath2 => SystemConfiguration.GetSystemParameter("Archive-path2", string.Empty);

		public static IEnumerable<LogFile> FindLogFiles(string requestID, DateTime eventTime, string tenant)
		{
			return GetCandidateDirs(eventTime, tenant).SelectMany(dir => FindLogFiles(requestID, dir, tenant));
		}

		public static LogLines FindLogLines(string requestID, DateTime eventTime, string tenant)
		{
			return GetCandidateDirs(eventTime, tenant)
				.Select(dir =>
				{
					var lines = FindLogLinesByRequestID(dir, requestID).ToArray();
					return new LogLines { Directory = dir, Lines = lines };
				})
				.Where(r => r.Exists)
				.DefaultIfEmpty(LogLines.NotFound)
				.FirstOrDefault();
		}

		private static IEnumerable<string> GetCandidateDirs(DateTime eventTime, string tenantString)
		{
			var tenant = GAibTenantResolver.ResolveTenant(tenantString);

			// The event time and the times one hour before and after are cut to whole days and
			// deduplicated. An event at 23:30 yields that day and the next, while one at noon
			// yields only its own day. Each day becomes ArchivePath2, then the resolved tenant,
			// then a yyyy-MM-dd folder.
			return
				new[] { eventTime, eventTime.AddHours(-1), eventTime.AddHours(1) }
				.Select(candidateDate => new DateTime(candidateDate.Year, candidateDate.Month, candidateDate.Day))
				.Distinct()
				.Select(time => $"{time.Year}-{time.Month:00}-{time.Day:00}")
				.Select(dir => Path.Combine(ArchivePath2, tenant.ResolvedTenant, dir));
		}

		internal static IEnumerable<string> FindLogLinesByRequestID(string dir, string requestID)
		{
			var sourceFile = Path.Combine(dir, "AIB.log");

			if (!File.Exists(sourceFile))
			{
				return Enumerable.Empty<string>();
			}

			return
				ReadFileAsLines(sourceFile)
				.Where(line =>
				{
					var match = LineRE.Match(line);
					// Uses Contains rather than equality, so a request ID that is only a substring
					// of the bracketed token also matches.
					return match.Success && match.Groups[1].Value.Contains(requestID);
				});
		}

		private static IEnumerable<string> ReadFileAsLines(string fileName)
		{
			// The iterator is lazy, so the file opens on first enumeration and closes when
			// enumeration ends. ReadWrite sharing lets a log that is still being written be read,
			// and its text is decoded as UTF-16.
			using var file = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			using var sr = new StreamReader(file, Encoding.Unicode);

			string line;
			while ((line = sr.ReadLine()) != null)
			{
				yield return line;
			}
		}

		public static IEnumerable<LogFile> FindLogFiles(string requestID, string dir, string tenant)
		{
			if (!Directory.Exists(dir))
			{
				return Enumerable.Empty<LogFile>();
			}

			return
				Directory
				.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories)
				.Select(file => new { Match = ObjectRE.Match(file), FileName = file })
				.Where(r => r.Match.Success && r.Match.Groups[1].Value == "GWSIDS02" && r.Match.Groups[3].Value == requestID)
				.Select(f => new LogFile(f.FileName, f.Match.Groups[2].Value));
		}
	}
}
