/*
 * One-time script (IsRepeatable is false) that sets certificatecloudenvironment to 'GRAPH' on
 * devicecerts rows where it is null; rows that already hold a value are untouched.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.ConfigScripts;

public class s105_BackfillDeviceCertificateCloudEnvironment : SimpleScriptBase
{
    public s105_BackfillDeviceCertificateCloudEnvironment(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 105;
    public override string Name => "s105_BackfillDeviceCertificateCloudEnvironment";
    public override bool IsRepeatable => false;

    protected override string Script => @"UPDATE synergyconfig.devicecerts
SET certificatecloudenvironment = 'GRAPH'
WHERE certificatecloudenvironment IS NULL;";
}
