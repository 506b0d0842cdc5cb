/*
 * Declares image bytes cached by email address; GetImage's result is nullable.
 */
namespace DorviLia.ConnectWebSites.Services
{
    public interface IPictureCache
    {
        Task<byte[]?> GetImage(string emailAddress);
        
        Task SaveImage(string emailAddress, byte[] image);
    }

}
