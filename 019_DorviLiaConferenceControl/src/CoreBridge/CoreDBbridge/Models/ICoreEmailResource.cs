namespace DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models
{
    /// <summary>
    /// What an email address of a meeting stands for: an invitee or a room resource.
    /// </summary>
    public interface ICoreEmailResource
    {
    }
}
