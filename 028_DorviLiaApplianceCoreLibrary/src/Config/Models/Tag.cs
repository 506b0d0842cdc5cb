/*
 * Base tag record: an id, tag text capped at 2048 characters, and its type.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Appliance.Core.Library.Config.Models {
	public class Tag {
		public string uniqueId { get; set; }
		[StringLength(2048)]
		public string tag { get; set; }
		public TagTypes tagType { get; set; }

	}

}
