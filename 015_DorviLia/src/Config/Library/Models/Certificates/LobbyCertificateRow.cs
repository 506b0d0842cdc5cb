namespace DorviLia.Config.Library.Models.Certificates
{
    /// <summary>
    /// Table Lobby Certificate Storage
    /// </summary>
    public class LobbyCertificateRow : TeamsCertificateRow
    {
    }
}
