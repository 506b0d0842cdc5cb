/*
 * Captures an EWS connection's URL, username, domain, password, Id and Name as immutable strings,
 * with each null source string becoming empty.
 */
namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_EwsConnection
    {
        public readonly string EwsUrl;
        public readonly string EwsUsername;
        public readonly string EwsDomain;
        public readonly string EwsPassword;
        public readonly string Id;
        public readonly string Name;

        public Hash_EwsConnection(DorviLia.Config.Library.Models.V2.EwsConnection obj)
        {
            EwsUrl = default; 
            EwsUsername = default; 
            EwsDomain = default; 
            EwsPassword = default; 
            Id = default; 
            Name = default;

            // A null connection leaves all six fields null, which differs from a connection whose
            // strings are all null, since those become empty.
            if (obj == null)
                return;
            
                EwsUrl = obj.EwsUrl ?? string.Empty;
                EwsUsername = obj.EwsUsername ?? string.Empty;
                EwsDomain = obj.EwsDomain ?? string.Empty;
                EwsPassword = obj.EwsPassword ?? string.Empty;
                Id = obj.Id ?? string.Empty;
                Name = obj.Name ?? string.Empty;
        }
    }
}
