using System.Text.RegularExpressions;

namespace GarmeTor
{
    public static class XmlUtils
    {
        /// <summary>
        /// Undoes the spacing the XML writer adds to HTML: it writes empty elements as "&lt;br /&gt;",
        /// and this gives them back as "&lt;br/&gt;".
        /// </summary>
        public static string CleanXmlSpacingForHtml(string xml)
        {
            return Regex.Replace(xml, @"\s+/>", "/>");
        }
    }
}
