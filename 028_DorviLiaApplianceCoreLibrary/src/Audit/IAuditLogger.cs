/*
 * Records audit details as a success or a failure, and says whether auditing applies.
 */
namespace DorviLia.Appliance.Core.Library.Audit
{
    public interface IAuditLogger
    {
        void AuditSuccess(AuditDetails auditDetails);
        void AuditFailure(AuditDetails auditDetails);
        bool ShouldAudit();
    }
}
