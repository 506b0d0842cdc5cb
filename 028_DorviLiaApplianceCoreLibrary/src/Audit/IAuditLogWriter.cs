/*
 * Contract for handing audit text on as one raw string.
 */
namespace DorviLia.Appliance.Core.Library.Audit
{
    public interface IAuditLogWriter
    {
        void WriteRaw(string text);
    }
}
