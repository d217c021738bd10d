// Stand-in for the HTML-to-XAML converter (not served here) that the WPF program (004) uses for message bodies:
// turns HTML into FlowDocument XAML (paragraphs, headings, lists, bold/italic/underline, links, line breaks),
// parsing the HTML with HtmlAgilityPack.
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using HtmlAgilityPack;

namespace HTMLConverter
{
    public static class HtmlToXamlConverter
    {
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        /// <summary>
        /// Tables go only through these block tags and the inline path, and never become a XAML
        /// Table with rows and cells. The WPF sample's converter does build a Table from them.
        /// </summary>
        private static readonly string[] BlockTags = { "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li", "blockquote", "table", "tr", "body", "html" };

        /// <summary>XAML of a FlowDocument (asFlowDocument) or of a Section holding the HTML's content.</summary>
        public static string ConvertHtmlToXaml(string htmlString, bool asFlowDocument)
        {
            var html = new HtmlDocument();
            html.LoadHtml(htmlString ?? string.Empty);
            var sb = new StringBuilder();
            using (var xml = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                xml.WriteStartElement(asFlowDocument ? "FlowDocument" : "Section", XamlNamespace);
                WriteBlocks(xml, html.DocumentNode);
                xml.WriteEndElement();
            }
            return sb.ToString();
        }

        private static bool IsBlock(HtmlNode node)
        {
            return node.NodeType == HtmlNodeType.Element && BlockTags.Contains(node.Name);
        }

        private static bool IsSkipped(HtmlNode node)
        {
            return node.NodeType == HtmlNodeType.Comment || node.Name == "head" || node.Name == "script" || node.Name == "style";
        }

        /// <summary>Block children become blocks; each run of inline children between them becomes one paragraph.</summary>
        private static void WriteBlocks(XmlWriter xml, HtmlNode parent)
        {
            var inlines = parent.ChildNodes.Where(n => !IsSkipped(n)).ToList();
            while (inlines.Count > 0)
            {
                var run = inlines.TakeWhile(n => !IsBlock(n)).ToList();
                if (run.Count > 0)
                {
                    if (run.Any(n => n.NodeType == HtmlNodeType.Element || !string.IsNullOrWhiteSpace(n.InnerText)))
                    {
                        xml.WriteStartElement("Paragraph", XamlNamespace);
                        run.ForEach(n => WriteInline(xml, n));
                        xml.WriteEndElement();
                    }
                    inlines.RemoveRange(0, run.Count);
                    continue;
                }
                WriteBlock(xml, inlines[0]);
                inlines.RemoveAt(0);
            }
        }

        private static void WriteBlock(XmlWriter xml, HtmlNode node)
        {
            switch (node.Name)
            {
                case "ul":
                case "ol":
                    xml.WriteStartElement("List", XamlNamespace);
                    xml.WriteAttributeString("MarkerStyle", node.Name == "ol" ? "Decimal" : "Disc");
                    foreach (var item in node.ChildNodes.Where(n => n.Name == "li"))
                    {
                        xml.WriteStartElement("ListItem", XamlNamespace);
                        WriteBlocks(xml, item);
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    return;
                case "html":
                case "body":
                    WriteBlocks(xml, node);
                    return;
            }

            if (node.ChildNodes.Any(IsBlock))
            {
                xml.WriteStartElement("Section", XamlNamespace);
                WriteBlocks(xml, node);
                xml.WriteEndElement();
                return;
            }

            xml.WriteStartElement("Paragraph", XamlNamespace);
            if (node.Name.Length == 2 && node.Name[0] == 'h' && char.IsDigit(node.Name[1]))
            {
                xml.WriteAttributeString("FontWeight", "Bold");
                xml.WriteAttributeString("FontSize", (24 - 2 * (node.Name[1] - '1')).ToString());
            }
            foreach (var child in node.ChildNodes.Where(n => !IsSkipped(n)))
                WriteInline(xml, child);
            xml.WriteEndElement();
        }

        private static void WriteInline(XmlWriter xml, HtmlNode node)
        {
            if (node.NodeType == HtmlNodeType.Text)
            {
                var text = Regex.Replace(HtmlEntity.DeEntitize(node.InnerText), @"\s+", " ");
                if (text.Length > 0)
                {
                    xml.WriteStartElement("Run", XamlNamespace);
                    xml.WriteAttributeString("xml", "space", null, "preserve");
                    xml.WriteString(text);
                    xml.WriteEndElement();
                }
                return;
            }
            if (IsSkipped(node))
                return;

            switch (node.Name)
            {
                case "br":
                    xml.WriteElementString("LineBreak", XamlNamespace, string.Empty);
                    return;
                case "b":
                case "strong":
                    xml.WriteStartElement("Bold", XamlNamespace);
                    break;
                case "i":
                case "em":
                    xml.WriteStartElement("Italic", XamlNamespace);
                    break;
                case "u":
                    xml.WriteStartElement("Underline", XamlNamespace);
                    break;
                case "a":
                    xml.WriteStartElement("Hyperlink", XamlNamespace);
                    // href is the only HTML attribute this stub reads, so style and font
                    // attributes have no effect here. The WPF sample's converter maps inline CSS
                    // to XAML properties.
                    var href = node.GetAttributeValue("href", null);
                    if (href != null && Uri.IsWellFormedUriString(href, UriKind.Absolute))
                        xml.WriteAttributeString("NavigateUri", href);
                    break;
                default:
                    xml.WriteStartElement("Span", XamlNamespace);
                    break;
            }
            foreach (var child in node.ChildNodes)
                WriteInline(xml, child);
            xml.WriteEndElement();
            // A block nested in running text ends its line.
            if (IsBlock(node))
                xml.WriteElementString("LineBreak", XamlNamespace, string.Empty);
        }
    }
}
