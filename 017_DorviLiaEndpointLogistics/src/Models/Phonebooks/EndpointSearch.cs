/*
 * Maps an incoming SOAP phonebook search request onto objects for XmlSerializer. EndpointSearch is
 * the Envelope; it holds Body, which holds Search with the query settings, which holds
 * Identification describing the calling device. Every element is bound to a namespace as well as a
 * name, so an element in another namespace is not matched and its property keeps its default.
 * PhonebookEntry and PhonebookEntryRoute are not part of that request; they hold the data that
 * Catalog.GetXml writes out.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


// Xml Structure for this File is taken from the TANDBERG Video Pheripheral 
// Development API (VPAPI) for version TC4.1 and later
// Networkservices Phonebook Interface - Search
// http://www.cisco.com/c/en/us/td/docs/telepresence/endpoint/vpapi/TC4.x/patch2/Networkservices/Phonebook/PBH_01_Search.html
// Conversion to C# object easily done in Xml2CSharp by CodeProject, Xml taken straigt off the aforementioned page.
// https://xmltocsharp.codeproject.com/

#nullable enable

namespace DorviLia.EndpointLogistics.Models.Phonebooks
{
    /// <summary>
    /// Holds an element that carries a type attribute, with the address as its text content.
    /// </summary>
    [XmlRoot(ElementName = "IPAddressV6", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
	public class IPAddressV6
	{
		[XmlAttribute(AttributeName = "type")]
		public string? Type { get; set; }

		[XmlText]
		public string? Text { get; set; }
	}

	[XmlRoot(ElementName = "Identification", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
	public class Identification
	{
		[XmlElement(ElementName = "SystemName", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? SystemName { get; set; }

		[XmlElement(ElementName = "MACAddress", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? MACAddress { get; set; }

		[XmlElement(ElementName = "IPAddress", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? IPAddress { get; set; }

		[XmlElement(ElementName = "IPAddressV6", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public IPAddressV6? IPAddressV6 { get; set; }

		[XmlElement(ElementName = "ProductType", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? ProductType { get; set; }

		[XmlElement(ElementName = "ProductID", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? ProductID { get; set; }

		[XmlElement(ElementName = "SWVersion", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? SWVersion { get; set; }

		[XmlElement(ElementName = "SerialNumber", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? SerialNumber { get; set; }
	}

	[XmlRoot(ElementName = "Search", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
	public class Search
	{
		/// <summary>
		/// Starts as null with the nullable warning suppressed; the serializer sets it only when
		/// the element is present.
		/// </summary>
		[XmlElement(ElementName = "Identification", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public Identification Identification { get; set; } = null!;

		/// <summary>
		/// Read as an XML boolean, so "true", "false", "1" or "0"; any other text makes
		/// deserialisation fail.
		/// </summary>
		[XmlElement(ElementName = "CaseSensitiveSearch", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public bool CaseSensitiveSearch { get; set; }

		[XmlElement(ElementName = "SearchPath", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? SearchPath { get; set; }

		[XmlElement(ElementName = "SearchString", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? SearchString { get; set; }

		[XmlElement(ElementName = "SearchType", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? SearchType { get; set; }

		[XmlElement(ElementName = "Scope", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? Scope { get; set; }

		/// <summary>
		/// Stays 0 when the element is absent; non-numeric text makes deserialisation fail.
		/// </summary>
		[XmlElement(ElementName = "MaxResult", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public int MaxResult { get; set; }

		[XmlElement(ElementName = "RangeInclusive", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? RangeInclusive { get; set; }

		[XmlElement(ElementName = "StartFromId", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public string? StartFromId { get; set; }
	}

	/// <summary>
	/// Wraps the single Search element inside the envelope body.
	/// </summary>
	[XmlRoot(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
	public class Body
	{
		[XmlElement(ElementName = "Search", Namespace = "http://www.tandberg.net/2004/06/PhoneBookSearch/")]
		public Search Search { get; set; } = null!;

		[XmlAttribute(AttributeName = "xmlns")]
		public string? Xmlns { get; set; }
	}

	/// <summary>
	/// The root type: pass it to XmlSerializer to read a whole request envelope.
	/// </summary>
	[XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
	public class EndpointSearch
	{
		[XmlElement(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
		public Body Body { get; set; } = null!;

		[XmlAttribute(AttributeName = "env", Namespace = "http://www.w3.org/2000/xmlns/")]
		public string? Env { get; set; }

		[XmlAttribute(AttributeName = "xmlns")]
		public string? Xmlns { get; set; }

		/// <summary>
		/// Body, Search and Identification must all be set, or a NullReferenceException is thrown.
		/// The verbatim string keeps the source indentation on each line, and StartFromId and most
		/// identification fields are left out.
		/// </summary>
		public override string ToString()
		{
			return $@"IP = {Body.Search.Identification.IPAddress}
							Serial Number = {Body.Search.Identification.SerialNumber}
							Mac Address = {Body.Search.Identification.MACAddress}
							CaseSensitiveSearch = {Body.Search.CaseSensitiveSearch}
							SearchPath = {Body.Search.SearchPath}
							SearchString = {Body.Search.SearchString}
							SearchType = {Body.Search.SearchType}
							Scope = {Body.Search.Scope}
							MaxResult = {Body.Search.MaxResult}
							RangeInclusive = {Body.Search.RangeInclusive}
";
		}
	}

	/// <summary>
	/// A phonebook entry as Catalog.GetXml renders it, with one Route element per item in Routes.
	/// </summary>
	public class PhonebookEntry
	{
		public string? Name { get; set; }
		public string? Id { get; set; }
		public string? Description { get; set; }
		/// <summary>
		/// Starts empty, so an entry with no routes renders without Route elements.
		/// </summary>
		public List<PhonebookEntryRoute> Routes { get; set; } = new List<PhonebookEntryRoute>();
	}

	public class PhonebookEntryRoute
	{
		public string? DialString { get; set; }
		/// <summary>
		/// Written as CallType in the response; 384 applies whenever the creator does not set it.
		/// </summary>
		public int Bandwidth { get; set; } = 384;
		public string? Protocol { get; set; }
	}
}
