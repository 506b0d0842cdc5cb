using System.Data;

namespace DorviLia.Appliance.Core.Library
{
    /// <summary>
    /// Hands out a new, unopened database connection; the caller owns and disposes it.
    /// </summary>
    public interface IDbConnectionFactory
    {
        IDbConnection GetDbConnection();
    }
}
