using DorviLia.Appliance.Core.Library.Database.FightclubScripts;
using System.Data;

namespace DorviLia.Appliance.Core.Library.Database;

/// <summary>
/// A database script that runs against a connection. Non-repeatable scripts must run only once.
/// </summary>
public interface IDbScript
{
    int Id { get; }

    string Name { get; }

    string Hash { get; }

    string HashOld { get; }

    /// <summary>
    /// Is it possible to re run the script multiple times.
    /// </summary>
    bool IsRepeatable { get; }

    /// <summary>
    /// The type of database it was designed for.
    /// </summary>
    DatabasetypeEnum Databasetype { get; }

    /// <summary>
    /// Runs the sql script test method to make sure things look ok
    /// Next the update method and then rerun the test method and safeguard that all is OK again
    /// </summary>
    int? Run(IDbConnection db);
}
