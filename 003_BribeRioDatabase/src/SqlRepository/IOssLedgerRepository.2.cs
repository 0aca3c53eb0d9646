using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository;

/// <summary>Zugriff auf die append-only OSS-Transaktionsbuchhaltung.</summary>
public interface IOssLedgerRepository
{
    /// <summary>Transaktionen eines Quartals.</summary>
    Task<IReadOnlyList<OssTransaction>> GetTransaktionenAsync(int jahr, int quartal);
    /// <summary>Offene Transaktionen eines Quartals.</summary>
    Task<IReadOnlyList<OssTransaction>> GetOffeneTransaktionenAsync(int jahr, int quartal);
    /// <summary>Einzelne Transaktion nach zusammengesetztem Beleg-Schluessel.</summary>
    Task<OssTransaction> GetTransaktionAsync(string belegTyp, string belegNummer, int positionNr);
    /// <summary>Schreibt eine neue Transaktion.</summary>
    Task<OssTransaction> AddTransaktionAsync(OssTransaction transaktion);
    /// <summary>Setzt den Status der angegebenen Transaktionen.</summary>
    Task<int> SetzeStatusAsync(IReadOnlyList<long> ids, OssTransactionStatus status);

    // --- Wechselkurse ---
    Task<OssExchangeRate> GetWechselkursAsync(string waehrung, int jahr, int quartal);
    /// <summary>
    /// Loads every rate of a quarter; the single lookup above also keys by currency.
    /// </summary>
    Task<IReadOnlyList<OssExchangeRate>> GetWechselkurseAsync(int jahr, int quartal);
    /// <summary>
    /// Rates are upserted, unlike the append-only transactions, so a quarter's rate for a currency
    /// can be written again.
    /// </summary>
    Task<OssExchangeRate> UpsertWechselkursAsync(OssExchangeRate kurs);
}
