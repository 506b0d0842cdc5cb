/*
 * Holds the permission sets needed by each feature. Each key is a permission that is needed, and
 * its list holds the permissions that also satisfy it. The methods compare one of these maps with
 * the permission names actually granted: one reports which keys are unsatisfied, and the other
 * reports which granted name satisfies each key.
 */
namespace DorviLia.ConfigV2.Helpers
{
    public abstract class GraphPermissionMapping
    {
        /// <summary>
        /// Public static fields that are not readonly, so a caller can replace or change a map. Any
        /// change is then seen by every later check.
        /// </summary>
        public static Dictionary<string, List<string>> JoinByIdPermissions =
            new Dictionary<string, List<string>>
            {
                { "GroupMember.Read.All",  [ "Group.ReadWrite.All", "Directory.Read.All", "Directory.ReadWrite.All", "Group.Read.All" ] },
                { "User.ReadBasic.All", ["User.Read.All"] },
                { "Calendars.Read", ["Calendars.ReadBasic", "Calendars.ReadWrite"] }
            };

        public static Dictionary<string, List<string>> ClickToJoinPermissions =
            new Dictionary<string, List<string>>
            {
                { "Calendars.Read", ["Calendars.ReadBasic", "Calendars.ReadWrite"] }
            };

        public static Dictionary<string, List<string>> ClickToJoinOptionalPermissions =
            new Dictionary<string, List<string>>
            {
                { "Place.Read.All", new List<string>() }
            };

        /// <summary>
        /// An empty list means that only the key itself counts as granted.
        /// </summary>
        public static Dictionary<string, List<string>> LobbyPermissions =
            new Dictionary<string, List<string>>
            {
                { "openid", new List<string>() },
                { "User.Read.All", new List<string>() },
                { "User.Read", new List<string>() },
                { "Teams.ManageCalls", new List<string>() },
                { "Teams.ManageChats", new List<string>() }
            };

// Gets missing permissions: returns each key for which neither the key nor any alternative is granted
        public static List<string> GetMissingPermissions(
            Dictionary<string, List<string>> neededPermissions,
            List<string> grantedPermissions)
        {
            var missing = new List<string>();

            foreach (var group in neededPermissions)
            {
                // List.Contains and Intersect use ordinal string equality, so names must match
                // exactly, including case. For example, ClickToJoinPermissions with granted
                // ["Calendars.ReadWrite"] finds an alternative, so nothing is missing.
                if (!grantedPermissions.Contains(group.Key) && group.Value.Intersect(grantedPermissions).Any() == false)
                {
                    missing.Add(group.Key);
                }
            }

            return missing;
        }

        /// <summary>
        /// Behaves the same as GetMissingOptionalPermissions; the only difference is which map the
        /// caller passes.
        /// </summary>
        public static List<string> GetMissingRequiredPermissions(
            Dictionary<string, List<string>> requiredPermissions,
            List<string> grantedPermissions)
        {
            return GetMissingPermissions(requiredPermissions, grantedPermissions);
        }

        public static List<string> GetMissingOptionalPermissions(
            Dictionary<string, List<string>> optionalPermissions,
            List<string> grantedPermissions)
        {
            return GetMissingPermissions(optionalPermissions, grantedPermissions);
        }

// Returns valid = primary OR first alternative matched
        public static List<string> GetValidPermissions(
    Dictionary<string, List<string>> neededPermissions,
    List<string> grantedPermissions)
        {
            var valid = new List<string>();

            foreach (var group in neededPermissions)
            {
                if (grantedPermissions.Contains(group.Key))
                {
                    valid.Add(group.Key);
                }
                else
                {
                    // Alternatives are tried in list order. The granted name is added, not the
                    // key. For example, JoinByIdPermissions with granted ["Directory.Read.All",
                    // "User.Read.All"] gives ["Directory.Read.All", "User.Read.All"], and
                    // Calendars.Read adds nothing.
                    var matchedAlt = group.Value.FirstOrDefault(alt => grantedPermissions.Contains(alt));
                    if (matchedAlt != null)
                    {
                        valid.Add(matchedAlt);
                    }
                }
            }

            return valid;
        }
    }
}
