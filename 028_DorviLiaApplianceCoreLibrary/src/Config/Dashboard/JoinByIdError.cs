/*
 * Records a join-by-ID error message for an identifier, with its modification time.
 */
namespace DorviLia.Appliance.Core.Library.Config.Dashboard;

public class JoinByIdError
{
    public JoinByIdError(string id)
    {
        Id = id;
    }

    public JoinByIdError()
    {
    }

    public string? Id { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTimeOffset ModifiedAt { get; set; }
}
