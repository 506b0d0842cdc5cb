/*
 * Holds the client Id, client secret, refresh token, email, Id and Name of a Google calendar
 * user-account connection as immutable strings, each null becoming empty.
 */
namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_GoogleCalendarWithUserAccount
    {
        public readonly string ClientId;
        public readonly string ClientSecret;
        public readonly string RefreshToken;
        public readonly string Email;
        public readonly string Id;
        public readonly string Name;

        public Hash_GoogleCalendarWithUserAccount(DorviLia.Config.Library.Models.V2.GoogleCalendarWithUserAccount obj)
        {
            ClientId = default; 
            ClientSecret = default; 
            RefreshToken = default; 
            Email = default; 
            Id = default; 
            Name = default;

            // For a null connection every field stays null instead of empty, because the early
            // return skips the coalescing assignments below.
            if (obj == null)
                return;
            
                ClientId = obj.ClientId ?? string.Empty;
                ClientSecret = obj.ClientSecret ?? string.Empty;
                RefreshToken = obj.RefreshToken ?? string.Empty;
                Email = obj.Email ?? string.Empty;
                Id = obj.Id ?? string.Empty;
                Name = obj.Name ?? string.Empty;
        }
    }
}
