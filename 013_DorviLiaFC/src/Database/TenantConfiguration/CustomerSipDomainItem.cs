/*
 * Mutable copy of a customer SIP domain row that keeps id, tenant and domain but drops both
 * timestamps.
 */
namespace DorviLia.FC.Database.TenantConfiguration;

public class CustomerSipDomainItem
{
    public int? Id { get; set; }
    public string TenantId { get; set; }
    public string FromSipDomain { get; set; }

    public CustomerSipDomainItem()
    {
        
    }

    /// <summary>
    /// Copies three fields from the row; a null row throws NullReferenceException.
    /// </summary>
    public CustomerSipDomainItem(CustomerSipDomainRow row)
    {
        Id = row.Id;
        TenantId = row.TenantId;
        FromSipDomain = row.FromSipDomain;
    }

}
