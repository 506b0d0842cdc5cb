/*
 * Builds a BootstrapPersistentData around a raw bootstrap file handler holding only default
 * values, without loading any bootstrap file from disk.
 */
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;

namespace DorviLia.Appliance.Core.Library.Database.Bootstrap
{
  public static class BootstrapHelper
  {
    public static BootstrapPersistentData ConstructorDefaultvaluesNoFileload()
    {
      var bootstrapFileHandler = DatabaseBootstrapRawFilehandler.ConstructorJustDefaultvalues();
      var res = new BootstrapPersistentData(bootstrapFileHandler);

      return res;
    }

  }
}
