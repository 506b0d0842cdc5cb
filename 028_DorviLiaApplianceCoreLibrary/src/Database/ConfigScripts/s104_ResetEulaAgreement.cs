/*
 * Repeatable config script that sets value to 'false' for configid 150 in synergyconfig.config.
 * The trailing SQL comment is part of the script text, so editing it changes the script.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.ConfigScripts;



public class s104_ResetEulaAgreement : SimpleScriptBase
{
  public s104_ResetEulaAgreement(BootstrapPersistentData bsd): base(bsd)
  {
 
  }
  
  public override int Id => 104;
  public override string Name => "s104_ResetEulaAgreement";
  public override bool IsRepeatable => true;


  protected override string Script { get; } = 
    @"
          UPDATE synergyconfig.config
          SET value='false'
          WHERE configid=150;
          -- comment here just to change sql so that it runs Eula Effective: May 13, 2025";
}
