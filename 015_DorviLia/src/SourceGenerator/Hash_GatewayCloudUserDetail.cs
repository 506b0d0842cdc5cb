/*
 * Copies a gateway cloud user's name, Id, API URL and coordinates into an immutable value, with
 * null strings turned into empty ones.
 */
using DorviLia.DalroTra.Models;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_GatewayCloudUserDetail
    {
        public readonly string CloudName;
        public readonly string CloudId;
        public readonly string APIUrl;
        /// <summary>
        /// Latitude and Longitude are kept as strings exactly as in the source, with no numeric
        /// parsing or range check.
        /// </summary>
        public readonly string Latitude;
        public readonly string Longitude;

        public Hash_GatewayCloudUserDetail(GatewayCloudUserDetail obj)
        {
            CloudName = default;
            CloudId = default; 
            APIUrl = default; 
            Latitude = default; 
            Longitude = default;

            if (obj == null)
                return;
            CloudName = obj.CloudName ?? string.Empty;
                CloudId = obj.CloudId ?? string.Empty;
                APIUrl = obj.APIUrl ?? string.Empty;
                Latitude = obj.Latitude ?? string.Empty;
                Longitude = obj.Longitude ?? string.Empty;
        }
    }
}
