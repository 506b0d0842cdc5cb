/*
 * Recomputes raw.hash once for every existing row as the uppercase hex SHA-384 of rawdata followed
 * by providerkind, so the same payload from two providers gets two different hashes.
 */
namespace DorviLia.Appliance.Core.Library.Database.LorraVoScripts
{
    public class s103_UpdateRawHash : SimpleScriptBase
    {
        public override int Id => 103;
        public override string Name => "s103_UpdateRawHash";
        public override bool IsRepeatable => false;


        protected override string Script => @"UPDATE synergyevents.raw SET hash = UPPER(encode(sha384(convert_to(rawdata || providerkind , 'UTF8')), 'hex'));";
        public s103_UpdateRawHash(Bootstrap.BootstrapPersistentData bsd) : base(bsd) { }

 
    }
}
