/*
 * Declares the current company's email accounts, with insert-or-update in one call and a standard
 * account that is read and set by id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IEmailKontenRepository
    {
        Task<List<EmailKonto>> GetForCurrentFirmaAsync();
        Task<EmailKonto> GetStandardAsync();
        Task<EmailKonto> UpsertAsync(EmailKonto konto);
        Task DeleteAsync(int id);
        Task SetStandardAsync(int id);
    }
}
