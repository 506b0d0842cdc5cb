namespace DorviLia.Appliance.Core.Library.Connect
{
    /// <summary>
    /// Per-call flags carried in ConnectUriDetails. Each one defaults to false.
    /// </summary>
    public class CallOptions
    {
        public bool DualScreen { get; set; }
        public bool DualScreenAlways { get; set; }
        public bool TurnOffSplashScreen { get; set; }

        /// <summary>
        /// create a snapshot of the meeting DOM state. Setting this to False will NOT enable DOM snapshotting by default, it will inherit the global configuration from Controller / Bubbajs
        /// </summary>
        public bool DomSnapShotting { get; set; }

    }
}
