/*
 * Declares storage for lobby certificate rows, deleted by lobby UPN, where every operation can
 * join an optional transaction.
 */
using System.Data;
using DorviLia.Config.Library.Models.Certificates;

namespace DorviLia.Config.Library.DB
{
    public interface ILobbyCertificateRepo
    {
        Task<List<LobbyCertificateRow>> GetAll(IDbTransaction? transaction = null);
        Task Save(LobbyCertificateRow certificate, IDbTransaction? transaction = null);
        Task Delete(string lobbyUpn, IDbTransaction? transaction = null);
        Task DeleteAll(IDbTransaction? transaction = null);
    }
}
