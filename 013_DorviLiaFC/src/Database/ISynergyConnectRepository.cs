using DorviLia.FC.Library.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorviLia.FC.Database;

/// <summary>
/// Source for the compact id cache; each refresh reads the whole set.
/// </summary>
public interface ISynergyConnectRepository
{
   Task<IEnumerable<ServiceProviderTenantCompactId>> GetAllActiveTenantCompactIds();
}
