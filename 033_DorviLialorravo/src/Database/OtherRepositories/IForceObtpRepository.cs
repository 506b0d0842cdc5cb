/*
 * Checks whether an alias is to be forced, and saves an alias asynchronously.
 */
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Database.OtherRepositories;

public interface IForceObtpRepository
{
    bool IsAliasToBeForced(string alias);
    Task SaveAlias(string alias);
}
