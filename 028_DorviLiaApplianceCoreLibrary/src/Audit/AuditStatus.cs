/*
 * Gives the two outcomes an audit entry can record.
 */
namespace DorviLia.Appliance.Core.Library.Audit
{
    public enum AuditStatus
    {
        Success,
        Failure
    }
}
