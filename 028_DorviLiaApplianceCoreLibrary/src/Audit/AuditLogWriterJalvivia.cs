/*
 * Sends each already formatted audit line unchanged to the logger through JalviviaInformation,
 * with no buffering or filtering of its own.
 */
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Audit
{
    public class AuditLogWriterJalvivia : IAuditLogWriter
    {
        private readonly Microsoft.Extensions.Logging.ILogger<AuditLogWriterJalvivia> _logger;
        public AuditLogWriterJalvivia(Microsoft.Extensions.Logging.ILogger<AuditLogWriterJalvivia> logger)
        {
            _logger = logger;
        }

        public void WriteRaw(string text)
        {
            _logger.JalviviaInformation(text);
        }
    }
}
