namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    /// <summary>
    /// Checks that an upgrade package is signed before it is installed.
    /// </summary>
    public interface IUpgradeValidator
    {
        bool IsSignatureValid(string filename);
    }
}
