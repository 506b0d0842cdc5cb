namespace DorviLia.FC.ProvisioningAPI.Models;

/// <summary>
/// Error body returned to the client, e.g. {"Message": "Unauthorized"}.
/// </summary>
public class ErrorResponse<T>
{
    public ErrorResponse(T message)
    {
        Message = message;
    }

    public T Message { get; set; }
}
