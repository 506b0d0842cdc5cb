namespace DorviLia.Core.Library.Models.CDR;

/// <summary>
/// Marks the event and call-record data that the lorravo pipeline stores as ready data.
/// </summary>
public interface IData
{
}
