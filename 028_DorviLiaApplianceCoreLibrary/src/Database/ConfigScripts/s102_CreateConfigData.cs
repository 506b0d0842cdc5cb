using Dapper;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log;

namespace DorviLia.Appliance.Core.Library.Database.ConfigScripts;

/// <summary>
/// Puts a synergyconfig.config row under every ConfigIds number, so that settings can be saved and
/// read: ConfigReader only returns the ids that have a row. All rows sit on one GENERAL page and
/// section; the label is the (first) enum name. Repeatable: the hash covers the ids too, so ids added
/// to ConfigIds get their row on the next migration, and rows that exist are left as they are.
/// </summary>
public class s102_CreateConfigData : SimpleScriptBase
{
    public s102_CreateConfigData(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 102;
    public override string Name => "s102_CreateConfigData";
    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    public override bool IsRepeatable => true;

    protected override string Script => @"
            INSERT INTO synergyconfig.application (applicationid, applicationname) VALUES (@applicationid, @applicationname) ON CONFLICT DO NOTHING;
            INSERT INTO synergyconfig.page (pageid, pagetitle, applicationid, orderindex) VALUES (@applicationid, @applicationname, @applicationid, 0) ON CONFLICT DO NOTHING;
            INSERT INTO synergyconfig.configsection (configsectionid, title, pageid, orderindex) VALUES (@applicationid, @applicationname, @applicationid, 0) ON CONFLICT DO NOTHING;
            INSERT INTO synergyconfig.config (configid, label, type, required, orderindex, configsectionid)
                SELECT c.configid, c.label, 'text', false, c.configid, @applicationid
                FROM unnest(@configids, @labels) AS c(configid, label)
                ON CONFLICT (configid) DO NOTHING;";

    private static List<IGrouping<int, ConfigIds>> ConfigIdNumbers() =>
        Enum.GetValues<ConfigIds>().GroupBy(id => (int)id).OrderBy(g => g.Key).ToList();

    public override string Hash => Convert.ToHexString(SHA384.HashData(Encoding.UTF8.GetBytes(
        Script + string.Join(",", ConfigIdNumbers().Select(g => g.Key + "=" + g.First())))));

    public override int? Run(IDbConnection db)
    {
        var ids = ConfigIdNumbers();
        try
        {
            return db.Execute(Script, new
            {
                applicationid = (short)ApplicationTypes.GENERAL,
                applicationname = ApplicationTypes.GENERAL.ToString(),
                configids = ids.Select(g => g.Key).ToArray(),
                labels = ids.Select(g => g.First().ToString()).ToArray()
            });
        }
        catch (Exception e)
        {
            e.AddData_withUniqueKey("SQL-SCRIPT", Script);
            throw;
        }
    }
}
