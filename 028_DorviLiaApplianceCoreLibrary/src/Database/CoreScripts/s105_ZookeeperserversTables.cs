/*
 * Migration 105 drops telvaro.zookeeperservers; IF EXISTS lets this repeatable script run again
 * without error once the table is gone, and nothing here recreates it.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s105_ZookeeperserversTables : SimpleScriptBase
    {
        public override int Id { get { return 105; } }
        public override string Name { get { return "s105_ZookeeperserversTables"; } }
        public override bool IsRepeatable { get { return true; } }
        protected override string Script { get { 
            return @"DROP TABLE IF EXISTS telvaro.zookeeperservers;";
        } }

        public s105_ZookeeperserversTables(BootstrapPersistentData bpd) : base(bpd)
        {
        }
    }
}
