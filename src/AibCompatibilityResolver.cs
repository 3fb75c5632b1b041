/*
 * Decides protocol compatibility from a configured pattern. "*" allows any version. Otherwise the
 * connector type must contain the pattern between a dot and a comma, so pattern X matches "a.X,b".
 * No match returns null.
 */
using System;
using Telvovio.General;

namespace Telvovio.Aib.Server
{
	public sealed class AibCompatibilityResolver : IGAibCompatibilityResolver
	{
		private readonly string Pattern;

		public AibCompatibilityResolver(string pattern)
		{
			Pattern = pattern;
		}

		GAibCompatibilityResolverResult IGAibCompatibilityResolver.ResolveVersionType(IGAibProtocolRequest protocolRequest)
		{
			if(Pattern == "*")
			{
				return GAibCompatibilityResolverResult.AllowAnyVersion(protocolRequest);
			}

			var check = $".{Pattern},";

			if (protocolRequest.ConnectorType.Contains(check))
			{
				return GAibCompatibilityResolverResult.AllowAnyVersion(protocolRequest);
			}

			return null;
		}

		public override string ToString()
		{
			return $"{base.ToString()} - {Pattern}";
		}
	}
}
