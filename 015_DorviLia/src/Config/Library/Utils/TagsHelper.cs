/*
 * Parses a tag array from its JSON. Any element whose tagType is not one of the five known values
 * makes it throw. Country and Location tags are rebuilt as their subclasses, and the other three
 * types stay plain Tag. The result is grouped as countries, then locations, then the rest, rather
 * than in input order.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models;
using System;

namespace DorviLia.Config.Library.Utils
{
  public static class TagsHelper
  {
    public static List<Tag> GetTags(string configValue)
    {
      var connecti = JsonConvert.DeserializeObject<List<Tag>>(configValue);

      // A JSON null array skips this check and yields an empty list.
      if (connecti != null && connecti.Any(c =>
            c.tagType != TagTypes.Activity &&
            c.tagType != TagTypes.Country &&
            c.tagType != TagTypes.Location &&
            c.tagType != TagTypes.Equipment &&
            c.tagType != TagTypes.DeviceProperty))
      {
        throw new Exception("Unexpected Tag type");
      }

      List<Tag> lista = new List<Tag>();

      if (connecti != null)
      {
        // The same JSON is deserialized again per subclass, keeping only entries of the matching
        // tagType.
        var country = JsonConvert.DeserializeObject<List<CountryTag>>(configValue);
        lista.AddRange(country.Where(c => c.tagType == TagTypes.Country));
        var location = JsonConvert.DeserializeObject<List<LocationTag>>(configValue);
        lista.AddRange(location.Where(c => c.tagType == TagTypes.Location));

        lista.AddRange(connecti
                    .Where(m=> m.tagType == TagTypes.Activity || m.tagType == TagTypes.Equipment || m.tagType == TagTypes.DeviceProperty));
      }
      return lista;
    }
  }
}
