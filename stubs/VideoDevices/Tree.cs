// Stand-in of video devices and bridges (see Program.cs): the device tree. A device's status and configuration are
// XML trees as the xAPI answers them; the seed file gives them as JSON (object = child elements, array = elements
// with an item attribute 1..n, "@name" = attribute, scalar = text). The Webex API shows the same trees as JSON.
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace VideoDevices
{
    public static class Tree
    {
        public static XElement FromJson(string name, JsonNode? node)
        {
            var element = new XElement(name);
            Fill(element, node);
            return element;
        }

        static void Fill(XElement element, JsonNode? node)
        {
            if (node is JsonObject obj)
            {
                foreach (var (key, value) in obj)
                {
                    if (key.StartsWith('@'))
                    {
                        element.SetAttributeValue(key[1..], value?.ToString());
                    }
                    else if (value is JsonArray array)
                    {
                        int i = 1;
                        foreach (var item in array)
                        {
                            var child = new XElement(key, new XAttribute("item", i++));
                            Fill(child, item);
                            element.Add(child);
                        }
                    }
                    else
                    {
                        element.Add(FromJson(key, value));
                    }
                }
            }
            else if (node != null)
            {
                element.Value = node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node.ToJsonString();
            }
        }

        /// <summary>
        /// The Webex form: elements with an item attribute become arrays of objects carrying "id"; a leaf is its text,
        /// or {id, value} when it has an item attribute.
        /// </summary>
        public static JsonNode? ToJson(XElement element)
        {
            if (!element.HasElements)
            {
                return element.Attribute("item") is XAttribute item
                    ? new JsonObject { ["id"] = ItemId(item), ["value"] = element.Value }
                    : JsonValue.Create(element.Value);
            }
            var obj = new JsonObject();
            if (element.Attribute("item") is XAttribute own)
            {
                obj["id"] = ItemId(own);
            }
            foreach (var group in element.Elements().GroupBy(e => e.Name.LocalName))
            {
                if (group.Count() > 1 || group.First().Attribute("item") != null)
                {
                    obj[group.Key] = new JsonArray(group.Select(ToJson).ToArray());
                }
                else
                {
                    obj[group.Key] = ToJson(group.First());
                }
            }
            return obj;
        }

        static JsonNode ItemId(XAttribute item) => int.TryParse(item.Value, out var n) ? JsonValue.Create(n) : JsonValue.Create(item.Value);

        /// <summary>Children whose local name matches, case-insensitively (the xAPI paths are case-insensitive).</summary>
        public static IEnumerable<XElement> Children(XElement parent, string name) =>
            parent.Elements().Where(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));

        public static XElement? Child(XElement parent, string name) => Children(parent, name).FirstOrDefault();

        /// <summary>
        /// A copy of root holding only the branches along path (segments "Call", "Call[2]" or "Call[*]"), as getxml
        /// and xapi/status answer. Null when nothing matches.
        /// </summary>
        public static XElement? Select(XElement root, IEnumerable<string> path)
        {
            var segments = path.Where(s => s.Length > 0 && s != "*").ToList();
            return SelectFrom(root, segments, 0);
        }

        static XElement? SelectFrom(XElement element, List<string> segments, int index)
        {
            if (index == segments.Count)
            {
                return new XElement(element);
            }
            var segment = segments[index];
            string? item = null;
            int bracket = segment.IndexOf('[');
            if (bracket > 0)
            {
                item = segment[(bracket + 1)..].TrimEnd(']');
                segment = segment[..bracket];
                if (item == "*") item = null;
            }
            var copy = new XElement(element.Name, element.Attributes());
            foreach (var child in Children(element, segment).Where(c => item == null || c.Attribute("item")?.Value == item))
            {
                if (SelectFrom(child, segments, index + 1) is XElement selected)
                {
                    copy.Add(selected);
                }
            }
            return copy.HasElements ? copy : null;
        }

        /// <summary>Writes each leaf of source into target, making the elements that are missing (a putxml Configuration).</summary>
        public static void Merge(XElement target, XElement source)
        {
            foreach (var child in source.Elements())
            {
                var item = child.Attribute("item")?.Value;
                var existing = Children(target, child.Name.LocalName).FirstOrDefault(e => item == null || e.Attribute("item")?.Value == item);
                if (existing == null)
                {
                    existing = new XElement(child.Name.LocalName, item == null ? null : new XAttribute("item", item));
                    target.Add(existing);
                }
                if (child.HasElements)
                {
                    Merge(existing, child);
                }
                else
                {
                    existing.Value = child.Value;
                }
            }
        }

        /// <summary>Drops every namespace, so that a tandberg-namespaced request reads like a bare one.</summary>
        public static XElement Bare(XElement element) =>
            new XElement(element.Name.LocalName,
                element.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                element.Nodes().Select(n => n is XElement e ? Bare(e) : n));

        public static XElement InNamespace(XElement element, XNamespace ns) =>
            new XElement(ns + element.Name.LocalName, element.Attributes(), element.Nodes().Select(n => n is XElement e ? InNamespace(e, ns) : n));
    }
}
