namespace DorviLia.ConfigV2.Components.VideoSystems
{
    /// <summary>
    /// The filter buttons above the video systems grid; None is set before any button is pressed.
    /// </summary>
    public enum PredefinedFilter
    {
        None,
        Default,
        ShowAll,
        WebexStatus,
        NewlyAdded
    }
}
