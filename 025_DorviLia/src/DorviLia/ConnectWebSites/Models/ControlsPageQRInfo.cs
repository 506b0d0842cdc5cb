namespace DorviLia.ConnectWebSites.Models;

/// <summary>
/// Class used to transfer data to the controls pages
/// </summary>
public class ControlsPageQRInfo
{
    public ControlsPageQRInfo(string controlsQRImage)
    {
        ControlsQRImage = controlsQRImage;
    }

    /// <summary>
    /// Gets or sets the controls image
    /// </summary>
    public string ControlsQRImage { get; set; }
}
