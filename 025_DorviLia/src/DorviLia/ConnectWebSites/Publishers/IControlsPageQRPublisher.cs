/*
 * Declares publishing a controls-page QR for a given call and tenant.
 */
namespace DorviLia.ConnectWebSites.Publishers
{
    public interface IControlsPageQRPublisher
    {
        Task PublishControlsPageQr(string callId, string tenantId);
    }

}
