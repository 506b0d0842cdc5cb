/*
 * Migration 108 deletes telvaro.services rows whose serviceid is exactly 'appliance:'; as a
 * repeatable script it deletes nothing once no such row remains.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s108_Cleanup : SimpleScriptBase
    {
        public s108_Cleanup(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 108;
        public override string Name => nameof(s108_Cleanup);
        public override bool IsRepeatable => true;

        protected override string Script
        {
            get {
                return @"
            DELETE FROM telvaro.services WHERE serviceid = 'appliance:';
";}
        }
    }
}
