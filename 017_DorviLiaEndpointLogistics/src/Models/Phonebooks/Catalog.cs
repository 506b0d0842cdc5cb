/*
 * Models one phonebook folder with its direct sub-folders and entries, and renders it as a SOAP
 * search response. GetXml writes a fixed header block, then one Catalog element per sub-folder and
 * one Entry element per entry. Each of those gets IsFirst and IsLast flags computed from its
 * position. A sub-folder contributes only its name, id and entry count.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace DorviLia.EndpointLogistics.Models.Phonebooks
{
	public class Catalog
	{
		public string? Name { get; set; }
		public string? Id { get; set; }
		public List<Catalog> SubCatalogs { get; set; } = new List<Catalog>();
		public List<PhonebookEntry> PhonebookEntries { get; set; } = new List<PhonebookEntry>();

		/// <summary>
		/// Overload for elements that stay empty, such as the top-level Name and Id.
		/// </summary>
		private XmlElement AppendNode(XmlDocument doc, XmlElement parent, string nodeName)
		{
			return AppendNode(doc, parent, nodeName, string.Empty);
		}

		private XmlElement AppendNode(XmlDocument doc, XmlElement parent, string nodeName, string? value)
		{
			// Each element goes into the phonebook namespace with no prefix; a null or empty value
			// leaves the element empty rather than leaving it out.
			XmlElement e = doc.CreateElement("", nodeName, "http://www.tandberg.net/2004/06/PhoneBookSearch/");

			if (!string.IsNullOrEmpty(value))
			{
				e.InnerText = value;
			}

			parent.AppendChild(e);
			return e;
		}

		public string GetXml
		{
			get
			{
				var document = new XmlDocument();
				var newdoc = document.CreateXmlDeclaration("1.0", "UTF-8", null);

				// The document is still empty here, so root is null and the declaration is
				// inserted as the first node.
				XmlElement? root = document.DocumentElement;
				document.InsertBefore(newdoc, root);

				XmlElement envelope = document.CreateElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
				envelope.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
				envelope.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
				document.AppendChild(envelope);

				XmlElement body = document.CreateElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
				envelope.AppendChild(body);

				XmlElement response = AppendNode(document, body, "SearchResponse");
				XmlElement searchResult = AppendNode(document, response, "SearchResult");
				AppendNode(document, searchResult, "Name");
				AppendNode(document, searchResult, "Id");
				AppendNode(document, searchResult, "IsFirst", "false");
				AppendNode(document, searchResult, "IsLast", "false");
				// Counts only direct entries, not sub-folders, so a folder with three sub-folders
				// and no entries reports 0.
				AppendNode(document, searchResult, "NoOfEntries", PhonebookEntries.Count.ToString());
				AppendNode(document, searchResult, "FolderExists", "true");

				for (int c = 0; c < SubCatalogs.Count; c++)
				{
					Catalog subCatalog = SubCatalogs[c];
					var xml_subCatalog = AppendNode(document, searchResult, "Catalog");
					AppendNode(document, xml_subCatalog, "Name", subCatalog.Name);
					AppendNode(document, xml_subCatalog, "Id", subCatalog.Id);
					// With a single sub-folder both IsFirst and IsLast are true; with none, no
					// Catalog elements are written.
					AppendNode(document, xml_subCatalog, "IsFirst", c == 0 ? "true" : "false");
					AppendNode(document, xml_subCatalog, "IsLast", c == SubCatalogs.Count - 1 ? "true" : "false");
					AppendNode(document, xml_subCatalog, "NoOfEntries", subCatalog.PhonebookEntries.Count.ToString());
					AppendNode(document, xml_subCatalog, "FolderExists", "true");
				}

				for (int e = 0; e < PhonebookEntries.Count; e++)
				{
					XmlElement xml_entry = AppendNode(document, searchResult, "Entry");
					AppendNode(document, xml_entry, "Name", PhonebookEntries[e].Name);
					AppendNode(document, xml_entry, "Id", PhonebookEntries[e].Id);

					foreach (var route in PhonebookEntries[e].Routes)
					{
						XmlElement xml_route = AppendNode(document, xml_entry, "Route");
						// CallType carries the route bandwidth as a number, 384 unless it was set,
						// and the entry description is repeated under every route.
						AppendNode(document, xml_route, "CallType", route.Bandwidth.ToString());
						AppendNode(document, xml_route, "Protocol", route.Protocol);
						AppendNode(document, xml_route, "Restrict", "Norestrict");
						AppendNode(document, xml_route, "DialString", route.DialString);
						AppendNode(document, xml_route, "Description", PhonebookEntries[e].Description);
						AppendNode(document, xml_route, "SystemType", string.Empty);
					}

					// IsFirst and IsLast come after the routes, so an entry with no routes still
					// gets its Name, Id and both flags.
					AppendNode(document, xml_entry, "IsFirst", e == 0 ? "true" : "false");
					AppendNode(document, xml_entry, "IsLast", e == PhonebookEntries.Count - 1 ? "true" : "false");
				}

				// Re-parsing through XElement returns the document as indented text.
				return XElement.Parse(document.OuterXml)?.ToString() ?? string.Empty;
			}
		}

	}
}
