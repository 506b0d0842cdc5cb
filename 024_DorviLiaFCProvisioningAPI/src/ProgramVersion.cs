using DorviLia.Core.Library.Log;

namespace DorviLia.FC.ProvisioningAPI
{
    /// <summary>
    /// Main passes this to the startup helper at launch.
    /// </summary>
    public static class ProgramVersion
    {
        //Increment Build and Revision
        public static StaticVersionInfo Version = new("FC_provisioning_API", "40.40.832", "9261f9ec5", "GA");
    }//End of class ProgramVersion
}//End of namespace DorviLia.FC.ProvisioningAPI
