namespace DorviLia.Appliance.Core.Library.Database
{
    /// <summary>
    /// Names of the PostgreSQL system databases, spelled as the server knows them (ToString gives the
    /// database name).
    /// </summary>
    public enum KnownDbNames
    {
        postgres
    }
}
