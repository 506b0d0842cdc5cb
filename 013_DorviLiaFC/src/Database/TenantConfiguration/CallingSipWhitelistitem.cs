/*
 * Mutable copy of a calling SIP whitelist row that keeps id, tenant and pattern but drops both
 * timestamps.
 */
namespace DorviLia.FC.Database.TenantConfiguration;

public class CallingSipWhitelistitem
{
    public int? Id { get; set; }
    public string TenantId { get; set; }
    public string CallingSipPattern { get; set; }

    public CallingSipWhitelistitem()
    {
        
    }

    /// <summary>
    /// Copies three fields from the row; a null row throws NullReferenceException.
    /// </summary>
    public CallingSipWhitelistitem(CallingSipWhitelistRow row)
    {
        Id = row.Id;
        TenantId = row.TenantId;
        CallingSipPattern = row.CallingSipPattern;
    }
}
