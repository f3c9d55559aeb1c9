using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Text;
using System.Text.RegularExpressions;

namespace GarmeTor
{
    public static class HtmlUtils
    {
        public static string GetAsXml(string xmlHeader, string xmlFooter, string html)
        {
            HtmlAgilityPack.HtmlDocument d = new HtmlAgilityPack.HtmlDocument();
            d.LoadHtml(html);
    
            StringBuilder sb = new StringBuilder();
    
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = true;
            settings.OmitXmlDeclaration = true;
            settings.NewLineHandling = NewLineHandling.Entitize;
            // Auto conformance lets the writer accept a fragment with several top-level nodes,
            // which pasted HTML usually has.
            settings.ConformanceLevel = ConformanceLevel.Auto;
            using(XmlWriter writer = XmlWriter.Create(sb, settings))
            {  
                // These options must be set before Save so the output is well-formed XML: nested
                // tags are repaired and tags left open are closed at the end.
                d.OptionOutputAsXml = true;
                d.OptionFixNestedTags = true; 
                d.OptionAutoCloseOnEnd = true; 
                d.Save(writer);
            }
            
            string strOutput = sb.ToString();
            
            // The writer entitizes newlines and the HtmlAgilityPack output may re-escape the
            // entity, so both the plain and the double-escaped forms of a non-breaking space
            // become ordinary spaces.
            return xmlHeader + strOutput.Replace("&nbsp;", " ").Replace("&amp;nbsp;", " ") + xmlFooter;
        }

        public static string WhiteSpaceMarker = "[NXWhtSPC1]";

        /// <summary>
        /// Gives every link in a detail's HTML a fresh nexguid href and resets its detail and data
        /// ids to -1, so a copy does not point back at the source records.
        /// </summary>
        public static string GetDereferencedXml(string detailText)
        {
            XmlDocument doc;
            try {
                doc = HtmlToXml("<nxconvert>", "</nxconvert>", detailText);
            }
            catch (Exception) {
                // When the text is not well-formed even after the fixes in HtmlToXml, it is first
                // rewritten through HtmlAgilityPack and then parsed again; a second failure
                // propagates.
                detailText = GetAsXml("", "", detailText);
                doc = HtmlToXml("<nxconvert>", "</nxconvert>", detailText);
            }
            XmlNodeList nodes = doc.SelectNodes("//a");
            for (int i = 0; i < nodes.Count; i++) {
                XmlNode current = nodes[i];
                // Only the attributes an anchor carries are replaced; an ordinary link may lack some.
                SetAttributeIfPresent(current, "nxdetailid", "-1");
                SetAttributeIfPresent(current, "nxdataid", "-1");
                SetAttributeIfPresent(current, "href", "nexguid://" + Guid.NewGuid().ToString());
            }
            // XPath is case-sensitive, so upper-case anchor tags are handled in a separate pass.
            nodes = doc.SelectNodes("//A");
            for (int i = 0; i < nodes.Count; i++) {
                XmlNode current = nodes[i];
                SetAttributeIfPresent(current, "nxdetailid", "-1");
                SetAttributeIfPresent(current, "nxdataid", "-1");
                SetAttributeIfPresent(current, "href", "nexguid://" + Guid.NewGuid().ToString());
            }
            return XmlToHtml(doc, "<nxconvert>", "</nxconvert>");
        }

        private static void SetAttributeIfPresent(XmlNode node, string name, string value)
        {
            XmlAttribute attribute = node.Attributes[name];
            if (attribute != null) {
                attribute.Value = value;
            }
        }

        // Convert an XML document into HTML, using the xmlHeader and xmlFooter to remove before/after the contents.  Replace any whites spaces
        public static string XmlToHtml(XmlDocument xml, string xmlHeader, string xmlFooter)
        {
            using (StringWriter sw = new StringWriter()) {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.CloseOutput = true;
                settings.OmitXmlDeclaration = true;
                settings.NewLineHandling = NewLineHandling.Entitize;
                using (XmlWriter writer = XmlWriter.Create(sw, settings)) { 
                    xml.Save(writer);
                    // Restores the non-breaking spaces that HtmlToXml swapped for the marker, so
                    // they survive the XML round trip.
                    string strOutput = sw.ToString().Replace(WhiteSpaceMarker, "&nbsp;");
                    // Entitized carriage returns become line breaks and the remaining raw newlines
                    // are dropped, so only explicit breaks remain in the HTML.
                    strOutput = strOutput.Replace("&#xD;", "<br/>").Replace("\n", "");
                    
                    // Trim as we save the output
                    strOutput = strOutput.Trim();

                    // Remove the header and footer
                    strOutput = strOutput.Substring(xmlHeader.Length);
                    // Assumes the trimmed output starts with xmlHeader and ends with xmlFooter
                    // exactly; if the serializer writes either one differently, for example
                    // self-closing an empty root, the wrong characters are cut or Substring
                    // throws.
                    strOutput = strOutput.Substring(0, strOutput.Length - xmlFooter.Length);
            
                    // Remove empty span sections (these appear for some reason)
                    Regex emptyRegex = new Regex("<span[^>]*></span>");
                    strOutput = emptyRegex.Replace(strOutput, "");

                    // Fix the spacing side effects of converting the HTML to XML and back again.
                    strOutput = XmlUtils.CleanXmlSpacingForHtml(strOutput);

                    return strOutput;
                }
            }
        }

        // Convert an (X)HTML string into an XmlDocument, using the given xmlHeader and xmlFooter to wrap the HTML
        public static XmlDocument HtmlToXml(string xmlHeader, string xmlFooter, string html)
        {
            XmlDocument doc = new XmlDocument();
            // No resolver, so external entities and DTDs are never fetched while loading user
            // HTML.
            doc.XmlResolver = null;

            // Treat non-breaking spaces like regular whitespace, so HTML behaves appropriately
            string strWhitespaceFixed = html.Replace("&nbsp;", WhiteSpaceMarker);
            // Allow both <br> tags and self-closing <br/> tags
            strWhitespaceFixed = Regex.Replace(strWhitespaceFixed, @"</?br>", "<br/>", RegexOptions.IgnoreCase);

            // The "Apple-style-span" class name may appear without quotes, which the XML parser does not accept,
            // so quote it.
            strWhitespaceFixed = strWhitespaceFixed.Replace("<FONT class=Apple-style-span", "<FONT class='Apple-style-span'");

            // OK - so it has to be well formed XML
            try {
                // The header and footer wrap the HTML in a single root element, so a fragment with
                // several top-level elements still loads.
                doc.LoadXml("<?xml version=\"1.0\"?>" + xmlHeader + strWhitespaceFixed + xmlFooter);
            }
            catch (Exception) {
                // Convert the HTML into well formed XHTML
                string strWellFormedXHTML = HtmlUtils.GetAsXml(xmlHeader, xmlFooter, strWhitespaceFixed);

                // GetAsXml already adds the header and footer, so only the declaration is prefixed
                // here.
                doc.LoadXml("<?xml version=\"1.0\"?>" + strWellFormedXHTML);
            }

            return doc;
        }

        public static string Encode(string value)
	    {
		    // The ampersand must be replaced first; otherwise the ampersands added by the later
		    // entities would be escaped a second time.
		    return value.Replace("&", "&amp;")
			    .Replace("<", "&lt;")
			    .Replace(">", "&gt;")
			    .Replace("\"", "&quot;")
			    .Replace("'", "&apos;");
	    }

        /// <summary>
        /// Runs the stylesheet over the contents and returns the result as bytes in the system's
        /// default ANSI code page, not UTF-8.
        /// </summary>
        public static byte[] TransformXMLToHTML(XmlReader xslInputReader, XmlReader xmlContents)
        {
            // Prohibit the processing of DTD settings and do not resolve external resources
            XmlReaderSettings settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = false };
            // CloseInput is false, so the caller's stylesheet reader stays open and remains the
            // caller's to dispose.
            XmlReader xslPlanText = XmlReader.Create(xslInputReader, settings);

            // The lack of parameters defaults to carrying out a normal XSL transform
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(xslPlanText);

            // Disable the document resolving itself who may cause xml-xsl problems.
            XmlDocument xmlOutput = new XmlDocument{XmlResolver = null};
            
            using (XmlWriter output = xmlOutput.CreateNavigator().AppendChild())
            {
                xslt.Transform(xmlContents, output);
                // Closing the writer flushes the appended nodes into xmlOutput before OuterXml is
                // read.
                output.Close();
                return System.Text.Encoding.Default.GetBytes(xmlOutput.OuterXml);
            }
        }
    }
}
