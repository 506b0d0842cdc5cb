/*
 * Writes audit records only when STIG mode is on, handing each one to an IAuditLogWriter as a
 * single line. The mode is read once in the constructor, so this instance does not see a later
 * change.
 */
namespace DorviLia.Appliance.Core.Library.Audit
{
    public class AuditLogger : IAuditLogger
	{
        private readonly IStigHelper _stigHelper;
        private readonly bool _shouldAudit;
        private readonly IAuditLogWriter _writer;

        public AuditLogger(IStigHelper stigHelper, IAuditLogWriter rawAuditWriter)
        {
            this._writer = rawAuditWriter;
            this._stigHelper = stigHelper;
            this._shouldAudit = _stigHelper.IsStigModeEnabled();
		}

        public void AuditSuccess(AuditDetails auditDetails)
        {
            AuditInner(auditDetails, AuditStatus.Success);
        }

        public void AuditFailure(AuditDetails auditDetails)
        {
            AuditInner(auditDetails, AuditStatus.Failure);
        }

        private void AuditInner(AuditDetails auditDetails, AuditStatus status)
        {
            // A null details object is dropped without any error.
            if (auditDetails == null || !ShouldAudit())
                return;

            // Line breaks in any field become spaces, so a record never spans several log lines.
            var formatted = auditDetails.ToString(status)
                .Replace("\r\n", " ")
                .Replace("\r", " ")
                .Replace("\n", " ");

			this._writer.WriteRaw(formatted);
        }
		public bool ShouldAudit()
		{
			return _shouldAudit;
		}
	}
}
