using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Telvovio.App.Core;
using Telvovio.Diagnostics;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.Aib.Server {
	/// <summary>
	/// Provider of named platform settings for specific aib appservice
	/// <section name="telvovio.aib.server">
	///		<feature name="ipsWhitelist" value="true" />
	///	</section>
	/// </summary>
	public interface IAibPlatformProvider {
		string Get(string key);
		bool ContainsKey(string key);
		XmlElement GetSection();
		XElement GetXElement(string elementName);
		XElement GetXElement(string elementName, IAibCallContext context);
	}
}
