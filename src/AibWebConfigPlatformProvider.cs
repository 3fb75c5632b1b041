/*
 * Reads web.config once, in the constructor, and keeps its telvovio.aib.server element in two
 * forms: an XmlElement that serves feature lookups and GetSection, and a separately parsed
 * XElement for XPath queries. The GetXElement overload that takes a call context reads neither
 * form and asks the tenant storage instead.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Telvovio.Aib.Server
{
    /// <summary>
    /// Platform settings from the &lt;telvovio.aib.server&gt; section of web.config: its
    /// &lt;feature name="..." value="..."/&gt; children and, by XPath, its other elements.
    /// </summary>
    public sealed class AibWebConfigPlatformProvider : IAibPlatformProvider
    {
        private readonly XmlElement Section;

        private readonly XElement SectionElement;

        public AibWebConfigPlatformProvider(string webConfigPath)
        {
            var document = new XmlDocument();
            document.Load(webConfigPath);
            // SelectSingleNode with a bare name matches only a direct child of the root element;
            // when there is none, Section is null and the next line throws, so construction fails.
            Section = (XmlElement)document.DocumentElement.SelectSingleNode("telvovio.aib.server");
            SectionElement = XElement.Parse(Section.OuterXml);
        }

        string IAibPlatformProvider.Get(string key)
        {
            return FindFeature(key)?.GetAttribute("value");
        }

        bool IAibPlatformProvider.ContainsKey(string key)
        {
            return FindFeature(key) != null;
        }

        XmlElement IAibPlatformProvider.GetSection()
        {
            return Section;
        }

        XElement IAibPlatformProvider.GetXElement(string elementName)
        {
            return SectionElement.XPathSelectElement(elementName);
        }

        XElement IAibPlatformProvider.GetXElement(string elementName, IAibCallContext context)
        {
            return AibTenantConfigStorage.GetXElement(elementName, context);
        }

        private XmlElement FindFeature(string key)
        {
            // Only direct child elements are scanned. When two features share a name, the first
            // one wins; an absent feature gives null, so Get returns null and ContainsKey returns
            // false.
            return Section.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "feature" && e.GetAttribute("name") == key);
        }
    }
}
