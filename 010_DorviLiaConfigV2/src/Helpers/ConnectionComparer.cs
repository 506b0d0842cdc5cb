using DorviLia.Appliance.Core.Library.Config.Models;

namespace DorviLia.ConfigV2.Helpers
{
    /// <summary>
    /// Two stored connections are the same connection when their ids match, so a converted
    /// connection replaces the stored one with its id and other connections are kept.
    /// </summary>
    public class ConnectionComparer : IEqualityComparer<Connection>
    {
        public bool Equals(Connection? x, Connection? y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null || y is null)
            {
                return false;
            }

            return string.Equals(x.Id, y.Id, StringComparison.Ordinal);
        }

        public int GetHashCode(Connection obj)
        {
            return obj.Id?.GetHashCode() ?? 0;
        }
    }
}
