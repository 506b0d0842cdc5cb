namespace DorviLia.Appliance.Core.Library.Deployer.Configbot;

/// <summary>
/// Keyword and attribute names shared by code that builds paths and reads state under the
/// deployer.configbot namespace.
/// </summary>
public class Constants
{
    public const string OP_NAMESPACE = "deployer.configbot";

    public class PathKeywords
    {
        public const string DISABLED = "disabled";

        public const string ENABLED = "enabled";

        public const string STATUS = "status";

        public const string ACTORS = "actors";

        /// <summary>
        /// The value is config, not configurations, and matching uses the value.
        /// </summary>
        public const string CONFIGURATIONS = "config";

        public const string SKYMODULES = "skymodules";
    }

    public class DataCompile
    {
        /// <summary>
        /// Collection that holds the recompile and resync flag attributes below.
        /// </summary>
        public const string CollectionName = "datacompilestate";

        /// <summary>
        /// The name of the attribute that indicates if the call data is currently being recompiled.
        /// </summary>
        public const string CallRecompileBitAttr = "iscallrecompiling";

        /// <summary>
        /// The name of the attribute that indicates if the meeting data is currently being recompiled.
        /// </summary>
        public const string MeetingRecompileBitAttr = "ismeetingrecompiling";

        /// <summary>
        /// The name of the attribute that indicates if the bifrost data is currently being recompiled.
        /// </summary>
        public const string BifrostResyncBitAttr = "isbifrostinresync";
    }
}
