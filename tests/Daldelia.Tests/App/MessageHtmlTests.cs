using System.Linq;
using System.Xml.Linq;
using HTMLConverter;
using Xunit;

namespace Daldelia.Tests.App
{
    public class MessageHtmlTests
    {
        [Fact]
        public void MessageBody_BecomesAFlowDocument()
        {
            var xaml = XElement.Parse(HtmlToXamlConverter.ConvertHtmlToXaml(
                "<h2>News &amp; tips</h2><p>Hello <b>you</b><br>see <a href=\"https://www.subtitles.example/x\">this</a></p><ul><li>one</li><li>two</li></ul>", true));
            XNamespace ns = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

            Assert.Equal(ns + "FlowDocument", xaml.Name);
            var blocks = xaml.Elements().ToArray();
            Assert.Equal(new[] { "Paragraph", "Paragraph", "List" }, System.Array.ConvertAll(blocks, b => b.Name.LocalName));
            Assert.Equal("News & tips", blocks[0].Value);
            Assert.Equal("you", blocks[1].Element(ns + "Bold").Value);
            Assert.NotNull(blocks[1].Element(ns + "LineBreak"));
            Assert.Equal("https://www.subtitles.example/x", (string)blocks[1].Element(ns + "Hyperlink").Attribute("NavigateUri"));
            Assert.Equal(2, blocks[2].Elements(ns + "ListItem").Count());
        }
    }
}
