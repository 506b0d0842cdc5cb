namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts;

/// <summary>
/// A standard rewrite of the DbScript for new use.
/// Meant for fightclub usage to write sql commands and architectural design of databases.
/// Does not require hashes or ids.
/// </summary>
public interface IDbSqlScript
{
    /// <summary>
    /// Unlike IDbScript this has no Id or Hash, so nothing here records whether the script already
    /// ran.
    /// </summary>
    public string Name { get; }
    public string SqlScript { get; }
}
