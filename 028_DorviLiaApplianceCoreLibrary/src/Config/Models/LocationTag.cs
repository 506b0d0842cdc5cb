/*
 * Country tag that adds a country tag id; its constructor resets the tag type to Location.
 */
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.Config.Models
{
	[DebuggerDisplay("tag={tag}, tagType={tagType}, countryTagId={countryTagId}")]
	public class LocationTag : CountryTag
	{
		public string countryTagId { get; set; }
		public LocationTag() {
			// The base CountryTag constructor runs first and sets Country, so this assignment must
			// follow it to leave Location in place.
			tagType = TagTypes.Location;
		}
	}

}
