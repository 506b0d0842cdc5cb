/*
 * Connection data for one cloud, plus a comparer that orders entries by distance from a fixed
 * point, nearest first.
 */
using GeoCoordinatePortable;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;

public class Credentials
{
    public string? PapiUrl { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string? TenantId { get; set; }
    public string? ClientSecret { get; set; }

    public string? CloudId { get; set; }
}

public class CredentialsDistanceComparer : IComparer<Credentials>
{
    private GeoCoordinate _coordinates;

    public CredentialsDistanceComparer(double latitude, double longitude)
    {  // Sets desired coordinates
        _coordinates = new GeoCoordinate(latitude, longitude);
    } 

    public int Compare(Credentials? x, Credentials? y)
    {
        var gpsCrd = new GeoCoordinate(x.Latitude, x.Longitude);

        // GetDistanceTo returns meters and the difference is cast to int, truncating: 1500.7 m
        // versus 1200.2 m gives 300, and entries less than a meter apart compare equal.
        return (int)(gpsCrd.GetDistanceTo(_coordinates) - new GeoCoordinate(y.Latitude, y.Longitude).GetDistanceTo(_coordinates));
    }
}
