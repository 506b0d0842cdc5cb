/*
 * Declares storage for device profile templates, which are read as a list, saved singly or as a
 * list, and deleted by template id, optionally inside a transaction.
 */
using System.Data;
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.Config.Library.DB
{
    public interface IVideoSystemTemplatesRepo
    {
        Task<List<DeviceProfile>> GetTemplates(IDbTransaction? transaction = null);
        Task SaveTemplate(DeviceProfile deviceProfile, IDbTransaction? transaction = null);
        Task DeleteTemplate(string templateId, IDbTransaction? transaction = null);
        Task SaveTemplates(List<DeviceProfile> templates, IDbTransaction? transaction = null);
    }
}
