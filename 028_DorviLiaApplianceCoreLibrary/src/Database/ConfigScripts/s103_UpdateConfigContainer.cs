/*
 * Repeatable config script that sets defaultvalue to the text 'false' for the synergyconfig.config
 * row with configid 2028; it leaves Databasetype at the base class default.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.ConfigScripts;



public class s103_UpdateConfigContainer : SimpleScriptBase
{
  public s103_UpdateConfigContainer( BootstrapPersistentData bsd): base(bsd)
  {
 
  }
  
  public override int Id => 103;
  public override string Name => "s103_UpdateConfigContainer";
  public override bool IsRepeatable => true;


  protected override string Script { get; } = 
    @"
          UPDATE synergyconfig.config
          SET defaultvalue='false'
          WHERE configid=2028;
          ";
}
