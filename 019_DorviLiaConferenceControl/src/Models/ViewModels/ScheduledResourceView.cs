namespace DorviLia.ConferenceControl.Models.ViewModels
{
    /// <summary>
    /// A room endpoint shown beside a meeting, with its live call data.
    /// </summary>
    public class ScheduledResourceView
    {
        public string DisplayName { get; set; }
        public ResourceAsParticipantData ResourceAsParticipantData { get; set; }
    }
}
