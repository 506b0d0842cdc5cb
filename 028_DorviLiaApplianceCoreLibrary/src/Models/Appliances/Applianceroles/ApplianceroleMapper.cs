using System.Linq;
using System.Text.Json;

namespace DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles
{
    /// <summary>
    /// Converts roles to and from the comma-separated text kept in the roles file.
    /// </summary>
    public static class ApplianceroleMapper
    {

        /// <summary>
        /// Roles usually correspond to role in database (enum format), separated by ','
        /// </summary>
        public static List<ApplianceroleEnum> Map_string2appliancetroles(string content)
        {
            List<ApplianceroleEnum> returnme = new List<ApplianceroleEnum>();

            if (string.IsNullOrWhiteSpace(content))
            {
                return returnme;
            }
            else
            {
                var parts = content.Split(',');

                foreach (var curPart in parts)
                {
                    
                    // Each part is trimmed and upper-cased, so " config" parses. Unknown names are
                    // skipped without error. Example: "base, CONFIG,foo,NO_ROLE,base" gives [BASE,
                    // CONFIG].
                    bool parsing_okay = Enum.TryParse(curPart.ToUpperInvariant().Trim(), out ApplianceroleEnum tmpVal
                        );

                    /// NO_ROLE is never a valid role...
                    if (parsing_okay && tmpVal != ApplianceroleEnum.NO_ROLE)
                    {
                        returnme.Add(tmpVal);
                    }
                }

                // Distinct keeps the order of first occurrence.
                return returnme.Distinct().ToList();
            }
        }


        /// <summary>
        /// Roles usually correspond to role in database (enum format), separated by ','
        /// </summary>
        public static string Map_applianceroles2string(List<ApplianceroleEnum> roles)
        {
            // Null or empty input gives "", which reads back as an empty list.
            if (roles == null || roles.Count == 0)
            {
                return "";
            }

            /// This should not happen, but remove 'no role'...
            roles.Remove(ApplianceroleEnum.NO_ROLE);

            // The join uses enum names, so the output parses back through
            // Map_string2appliancetroles.
            return string.Join(",", roles);
        }


        /// <summary>
        /// Compares two role lists and returns true if they have the same roles, regardless of order.
        /// </summary>
        /// <param name="existing">The currently stored roles</param>
        /// <param name="newRoles">The new roles to compare against</param>
        /// <returns>True if both lists contain exactly the same roles, false otherwise</returns>
        public static bool HasSameRoles(List<ApplianceroleEnum>? existing, List<ApplianceroleEnum>? newRoles)
        {
            // Handle null cases first
            if (existing == null && newRoles == null)
            {
                return true;
            }

            // One null list never matches a non-null one, even an empty one. After this check
            // duplicates count: [BASE, BASE] and [BASE] differ.
            if (existing == null || newRoles == null)
            {
                return false;
            }

            // Sort both lists and compare sequentially
            return existing
                .OrderBy(e => e)
                .SequenceEqual(newRoles.OrderBy(e => e));
        }

        /// <summary>
        /// Null lists print as empty. Example: "OLD: BASE, CONFIG" on one line, then "NEW: BASE".
        /// </summary>
        public static string CreateFromToTextmessage(List<ApplianceroleEnum>? rolesOld, List<ApplianceroleEnum>? rolesNew)
        {
            var returnme = "";

            returnme += $"OLD: " + string.Join(", ", rolesOld ?? []) + Environment.NewLine;
            returnme += $"NEW: " + string.Join(", ", rolesNew ?? []) + Environment.NewLine;

            return returnme;
        }


        /// <summary>
        /// Shallow copy of the list. Null stays null.
        /// </summary>
        public static List<ApplianceroleEnum>? CloneRolelist(List<ApplianceroleEnum>? roles)
        {
            if (roles == null)
            {
                return null;
            }
            return roles.ToList();
        }

        public static IEnumerable<ApplianceroleEnum> AllRoles()
        {
            // This includes NO_ROLE, which the string mapping always drops.
            return Enum.GetValues(typeof(ApplianceroleEnum)).Cast<ApplianceroleEnum>();
        }

    
    }
}
