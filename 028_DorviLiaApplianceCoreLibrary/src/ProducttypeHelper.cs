namespace DorviLia.Appliance.Core.Library
{
    public static class ProducttypeHelper
    {
        public enum Producttype
        {
            Suite,
            Connect //Connect standalone || connect hosted server
        }
    
        /// <summary>
        /// Reads /software_type on every call. Content containing CONNECT, case-sensitive, means
        /// Connect. Anything else, or no file, means Suite.
        /// </summary>
        private static Producttype GetCurrentProductType()
        {
            var produtTypefile = Path.Combine("/", "software_type");
            if (File.Exists(produtTypefile))
            {
                var currentProductType = File.ReadAllText(produtTypefile);
                if (currentProductType.Contains("CONNECT"))
                {
                    return Producttype.Connect;
                }
            }

            return Producttype.Suite; //Default to Suite if the file does not exist or the content does not match
        }
    
        public static bool IsSuite()
        {
            return GetCurrentProductType() == Producttype.Suite;
        }
        public static bool IsConnect()
        {
            return GetCurrentProductType() == Producttype.Connect;
        }
    }
}
