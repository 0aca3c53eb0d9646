using System.Collections.ObjectModel;

namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>
/// Ablage der Bankabstimmungen und ihrer Umsätze, die IBankabstimmungRepository erweitert.
/// </summary>
public interface IBankUmsatzAblage
{
    Task<ObservableCollection<BankAbstimmungModel>> GetAbstimmungenAsync();
    Task<BankAbstimmungModel> AddAbstimmungAsync(BankAbstimmungModel m);
    Task DeleteAbstimmungAsync(int id);
    Task<ObservableCollection<BankTransaktionModel>> GetTransaktionenAsync(int abstimmungId);
    Task AddTransaktionenBatchAsync(List<BankTransaktionModel> items);
}
