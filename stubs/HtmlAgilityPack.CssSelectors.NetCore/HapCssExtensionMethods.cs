// Replacement of HtmlAgilityPack.CssSelectors.NetCore, which NuGet does not serve here: only what DorviLia calls
// (QuerySelectorAll on a list of nodes). Selectors: groups (a, b), descendant (a b) and child (a > b) combinators,
// and compounds of tag or *, #id, .class, [attr], [attr=value].
using System.Text.RegularExpressions;

namespace HtmlAgilityPack.CssSelectors.NetCore
{
    /// <summary>
    /// Runs a selector over each start node and its descendants. An element is kept when some comma
    /// group matches it, working from the group's last compound back through parents or ancestors.
    /// The list overload merges the results without duplicates.
    /// </summary>
    public static class HapCssExtensionMethods
    {
        private static readonly Regex _simple = new Regex(@"^(?<tag>\*|[\w-]+)?(?<parts>(#[\w-]+|\.[\w-]+|\[[\w-]+(=(""[^""]*""|'[^']*'|[^\]]*))?\])*)$");
        private static readonly Regex _part = new Regex(@"#(?<id>[\w-]+)|\.(?<cls>[\w-]+)|\[(?<attr>[\w-]+)(=(?<val>""[^""]*""|'[^']*'|[^\]]*))?\]");

        public static IList<HtmlNode> QuerySelectorAll(this IEnumerable<HtmlNode> nodes, string cssSelector)
        {
            var result = new List<HtmlNode>();
            foreach (var node in nodes)
            {
                foreach (var match in node.QuerySelectorAll(cssSelector))
                {
                    if (!result.Contains(match))
                    {
                        result.Add(match);
                    }
                }
            }
            return result;
        }

        public static IList<HtmlNode> QuerySelectorAll(this HtmlNode node, string cssSelector)
        {
            var groups = cssSelector.Split(',').Select(g => Regex.Replace(g.Trim(), @"\s*>\s*", " > ").Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
            return node.DescendantsAndSelf().Where(n => n.NodeType == HtmlNodeType.Element && groups.Any(g => Matches(n, g, g.Length - 1))).ToList();
        }

        // Matches the node against the compound at index, then its ancestors against what comes before it.
        private static bool Matches(HtmlNode node, string[] steps, int index)
        {
            if (!MatchesCompound(node, steps[index]))
            {
                return false;
            }
            if (index == 0)
            {
                return true;
            }
            if (steps[index - 1] == ">")
            {
                return index >= 2 && node.ParentNode != null && Matches(node.ParentNode, steps, index - 2);
            }
            for (var ancestor = node.ParentNode; ancestor != null; ancestor = ancestor.ParentNode)
            {
                if (Matches(ancestor, steps, index - 1))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool MatchesCompound(HtmlNode node, string compound)
        {
            // A compound outside this grammar, such as :first-child, matches nothing here, though
            // the library itself supports such pseudo-classes.
            var m = _simple.Match(compound);
            if (!m.Success || node.NodeType != HtmlNodeType.Element)
            {
                return false;
            }
            var tag = m.Groups["tag"].Value;
            if (tag.Length > 0 && tag != "*" && !node.Name.Equals(tag, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            foreach (Match part in _part.Matches(m.Groups["parts"].Value))
            {
                if (part.Groups["id"].Success && node.Id != part.Groups["id"].Value)
                {
                    return false;
                }
                if (part.Groups["cls"].Success && !node.GetClasses().Contains(part.Groups["cls"].Value))
                {
                    return false;
                }
                if (part.Groups["attr"].Success)
                {
                    var attribute = node.Attributes[part.Groups["attr"].Value];
                    if (attribute == null)
                    {
                        return false;
                    }
                    if (part.Groups["val"].Success && attribute.Value != part.Groups["val"].Value.Trim('"', '\''))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
