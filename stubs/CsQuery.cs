// Replacement for CsQuery, which no package registry here serves. It holds only what src/Youtuber.cs calls:
// CQ.Create(html), a CSS class selector (".name") through the indexer, and Text(). HtmlAgilityPack parses the HTML.
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace CsQuery
{
    public class CQ
    {
        private readonly IEnumerable<HtmlNode> nodes;

        private CQ(IEnumerable<HtmlNode> nodes)
        {
            this.nodes = nodes;
        }

        public static CQ Create(string html)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);
            return new CQ(new[] { doc.DocumentNode });
        }

        public CQ this[string classSelector]
        {
            get
            {
                string name = classSelector.TrimStart('.');
                return new CQ(nodes.SelectMany(n => n.Descendants()).Where(n => n.GetClasses().Contains(name)).ToList());
            }
        }

        public string Text()
        {
            return string.Concat(nodes.Select(n => HtmlEntity.DeEntitize(n.InnerText)));
        }
    }
}
