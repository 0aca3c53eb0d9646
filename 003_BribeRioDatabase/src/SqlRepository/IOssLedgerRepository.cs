using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository
{
	/// <summary>
	/// Das Positionsregister und die Kurse.
	/// </summary>
	public interface IOssLedgerRepository
	{
		/// <summary>Alle Transaktionen des Quartals, nach Belegdatum geordnet.</summary>
		Task<IReadOnlyList<OssTransaction>> GetTransaktionenAsync(int jahr, int quartal);

		/// <summary>Die offenen Transaktionen des Quartals.</summary>
		Task<IReadOnlyList<OssTransaction>> GetOffeneTransaktionenAsync(int jahr, int quartal);

		/// <summary>Eine Transaktion; 'null', wenn es sie nicht gibt.</summary>
		Task<OssTransaction> GetTransaktionAsync(string belegTyp, string belegNummer, int positionNr);

		/// <summary>Die korrigierenden Transaktionen zu einem Ursprung.</summary>
		Task<IReadOnlyList<OssTransaction>> GetTransaktionenZuUrsprungAsync(long ursprungTransaktionId);

		/// <summary>Legt eine Transaktion an.</summary>
		Task<OssTransaction> AddTransaktionAsync(OssTransaction transaktion);

		/// <summary>Setzt den Status einer Anzahl von Transaktionen; Rückgabe ist die Zahl der tatsächlich geänderten Zeilen.</summary>
		Task<int> SetzeStatusAsync(IReadOnlyList<long> ids, OssTransactionStatus status);

		/// <summary>Der Kurs einer Währung für ein Quartal; 'null', wenn noch keiner abgerufen ist.</summary>
		Task<OssExchangeRate> GetWechselkursAsync(string waehrung, int jahr, int quartal);

		/// <summary>Alle Kurse eines Quartals.</summary>
		Task<IReadOnlyList<OssExchangeRate>> GetWechselkurseAsync(int jahr, int quartal);

		/// <summary>Legt einen Kurs an oder überschreibt den des Quartals.</summary>
		Task<OssExchangeRate> UpsertWechselkursAsync(OssExchangeRate kurs);
	}
}
