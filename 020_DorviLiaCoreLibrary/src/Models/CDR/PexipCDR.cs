namespace DorviLia.Core.Library.Models.CDR;

/// <summary>
/// A Pexip call record as stored in the ready data.
/// </summary>
public class PexipCDR : IData
{
}
