/*
 * Declares storage for per-device certificate rows keyed by video system id. Get has a nullable
 * result for an id, HasAny reports whether rows exist, and all calls take an optional transaction.
 */
using System.Data;
using DorviLia.Config.Library.Models.VideoSystems;

namespace DorviLia.Config.Library.DB
{
    public interface IVideoSystemDeviceCertificatesRepo
    {
        Task<List<VideoSystemDeviceCertificateRow>> GetAll(IDbTransaction? transaction = null);
        Task<VideoSystemDeviceCertificateRow?> Get(string videoSystemId, IDbTransaction? transaction = null);
        Task<bool> HasAny(IDbTransaction? transaction = null);
        Task Save(VideoSystemDeviceCertificateRow certificate, IDbTransaction? transaction = null);
        Task Delete(string videoSystemId, IDbTransaction? transaction = null);
        Task DeleteAll(IDbTransaction? transaction = null);
    }
}
