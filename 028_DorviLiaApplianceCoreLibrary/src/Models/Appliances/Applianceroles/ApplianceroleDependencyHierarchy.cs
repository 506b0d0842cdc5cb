namespace DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles
{
    /// <summary>
    /// One entry in the dependency table: having Role_withAnDependancy requires DependantOf. The
    /// static helpers apply the table to a role list.
    /// </summary>
    public class ApplianceroleDependencyHierarchy
    {

        /// <summary>
        /// If you want role "A" to be added, automatically, if you have setup "B", 
        /// setup a ApplianceroleDependencyHierarchy with "B" and "A" as parameters
        /// </summary>
        static List<ApplianceroleDependencyHierarchy> RoleDependencies;
		private static readonly object RoleDependenciesLOCK = new();
        /// <summary>
        /// Builds the table under a lock, so concurrent first calls create only one list. Later
        /// calls return that same instance.
        /// </summary>
        private static List<ApplianceroleDependencyHierarchy> GetRoleDependencies()
        {
            lock (RoleDependenciesLOCK)
            {
                if (RoleDependencies == null)
                {
                    RoleDependencies =
                    [
                        new ApplianceroleDependencyHierarchy(ApplianceroleEnum.CONFIG, ApplianceroleEnum.WEBSERVER),
                        new ApplianceroleDependencyHierarchy(ApplianceroleEnum.ENTERPRISE, ApplianceroleEnum.WEBSERVER),
                    ];
                }

                return RoleDependencies;
            }

        }


        /// <summary>
        /// Add roles that are dependant on other stuff..
        /// </summary>
        public static List<ApplianceroleEnum> AddDependantroles(List<ApplianceroleEnum> roles)
        {
            // Works on a copy, so the caller's list is left unchanged.
            var returnme = roles.ToList();
            // Starting at -1 means the first pass always runs, even for an empty list.
            int totalEnumCount = -1;

            while (returnme.Count != totalEnumCount)
            {
                /// Keep running this aslong as the total number of enums in our collection changes.
                /// Adding a new dependency can add another dependency for the enum already added for that.
                totalEnumCount = returnme.Count;

                foreach (var role in roles)
                {
                    // Only the first matching entry is used. A role with two entries in the table
                    // gets only the first dependency.
                    var dependantEnum = GetRoleDependencies().FirstOrDefault(r => r.Role_withAnDependancy == role);

                    if (dependantEnum != null)
                    {
                        var roleThatMustBeAddedDueToDependancy = dependantEnum.DependantOf;

                        // The Contains check stops this method from adding duplicates. Duplicates
                        // already in the input stay.
                        if (returnme.Contains(roleThatMustBeAddedDueToDependancy) == false)
                        {
                            returnme.Add(roleThatMustBeAddedDueToDependancy);
                        }
                    }

                }
            }

            return returnme;
        }

        public ApplianceroleDependencyHierarchy(ApplianceroleEnum roleWithAnDependancy, ApplianceroleEnum dependantOf)
        {
            Role_withAnDependancy = roleWithAnDependancy;
            DependantOf = dependantOf;
        }

        public ApplianceroleEnum Role_withAnDependancy { get; set; }
        public ApplianceroleEnum DependantOf { get; set; }
        
    }
}
