namespace DorviLia.ConferenceControl.Models
{
    /// <summary>
    /// A virtual meeting room, as MatchDefinition checks it by URI or name.
    /// </summary>
    public class VMR
    {
        public string Uri { get; set; }
        public string Name { get; set; }
    }
}
