/*
 * Declares image byte storage keyed by email address, plus a bulk read of all images and cleanup
 * of old photos.
 */
namespace DorviLia.ConnectWebSites.Helpers
{
    public interface IPictureDbHandler
    {
        public Task<byte[]> GetImage(string emailAddress);
        public Task SaveImage(string emailAddress, byte[] imageData);
        public Dictionary<string, byte[]> GetAllImages();
        Task CleanUpOldPhotos();
    }
}
