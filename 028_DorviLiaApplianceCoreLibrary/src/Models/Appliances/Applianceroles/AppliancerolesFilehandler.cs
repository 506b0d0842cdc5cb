/*
 * Stores the appliance's roles as comma-separated text in a file in the configuration folder. Read
 * creates an empty file when none exists and then parses it; Write converts the list, overwrites
 * the file and forces a system refresh.
 */
namespace DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles
{
    public static class AppliancerolesFilehandler
    {

        private const string FILENAME = "appliance_roles.conf";
        private static string? _fullpath;

        public static string GetFullpath()
        {
            // ??= computes the path on the first call and reuses it afterwards.
            _fullpath ??= Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), FILENAME);

            return _fullpath;
        }

        /// <summary>
        /// Creates an empty file, if such a doesn't already exist
        /// </summary>
        private static void CreateFile_ifNotExists()
        {
            if (File.Exists(GetFullpath()) == false)
            {
                CreateDirectory_ifNotExists();

                // An empty list is stored as an empty string, which Read maps back to an empty
                // list.
                Write(new List<ApplianceroleEnum>());
            }
        }


        /// <summary>
        /// Creates the config folder if it doesn't already exists.
        /// </summary>
        private static void CreateDirectory_ifNotExists()
        {
            var configDir = FilepathsHelper.Get_configfolder_DORVILIA();

            if (Directory.Exists(configDir) == false)
            {
                Directory.CreateDirectory(configDir);
            }
        }


        public static List<ApplianceroleEnum> Read()
        {
            CreateFile_ifNotExists();

            return ApplianceroleMapper.Map_string2appliancetroles(File.ReadAllText(GetFullpath()));
        }


        public static void Write(List<ApplianceroleEnum> roles)
        {
            CreateDirectory_ifNotExists();

            // The mapper removes NO_ROLE from the caller's own list object before joining, so
            // passing a list here can change it.
            var rolesAsString = ApplianceroleMapper.Map_applianceroles2string(roles);

            File.WriteAllText(GetFullpath(), rolesAsString);

            SystemHelper.ForceImmediateRefresh();
        }






    }
}
