/*
 * Lists, adds, updates and deletes bank-data QR entries; add and update return the model, and
 * delete works by integer id.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database;

/// <summary>
/// Bankdaten-QR-Codes.
/// </summary>
public interface IBankdatenQrRepository
{
    Task<ObservableCollection<BankdatenQrModel>> GetBankdatenAsync();
    Task<BankdatenQrModel> AddBankdatenAsync(BankdatenQrModel model);
    Task<BankdatenQrModel> UpdateBankdatenAsync(BankdatenQrModel model);
    Task DeleteBankdatenAsync(int id);
}
