namespace DorviLia.Core.Library.Models.CDR;

/// <summary>
/// A Cisco endpoint's call-disconnect record as the lorravo enrich step writes it. StartTime is
/// the end of the call less its duration, so the end is worked out the other way.
/// </summary>
public class CiscoEndpointCDR : IData
{
    public class ProvidedData
    {
        public int CallId { get; set; }
        public int Duration { get; set; }
    }

    public ProvidedData Data { get; set; } = new();
    public string VideoSystemId { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }

    public DateTime EndTime => StartTime.AddSeconds(Data.Duration);
}
