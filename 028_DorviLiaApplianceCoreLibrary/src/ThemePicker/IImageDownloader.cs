/*
 * Contract that fetches the image at a URL and returns its raw bytes.
 */
namespace DorviLia.Appliance.Core.Library.ThemePicker;

public interface IImageDownloader
{
    Task<byte[]> DownloadImage(string url);
}
