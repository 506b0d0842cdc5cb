namespace DorviLia.FC.ResourceManagerAPI
{
    /// <summary>
    /// Interface for checking license status.
    /// </summary>
    public interface IConnectLicenseState
    {
        /// <summary>
        /// Is overall license is OK to accept connect requests.
        /// </summary>
        public bool IsLicenseOkForAcceptingConnectRequests { get; }
    }
}
