/*
 * Tag with map coordinates; the constructor presets its tag type to Country.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models {
	public class CountryTag : Tag {
		public double latitude { get; set; }
		public double longitude { get; set; }
		public CountryTag() {
			tagType = TagTypes.Country;
		}
	}
}
