using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SqlRepository
{
	/// <summary>
	/// Die Rechnungszuordnung der Gutschriften. Eigenes Interface, kein Erweitern
	/// des großen Dokumenten-Ports.
	/// </summary>
	public interface IGutschriftBezugRepository
	{
		/// <summary>
		/// Den Stand zu einer Gutschrift — Zeilen und die Prüfziffer der Zuordnung.
		/// Eine Gutschrift ohne Zeile kommt mit leerem Stand zurück, nicht als Fehler.
		/// </summary>
		Task<GutschriftBezugStand> FuerGutschriftAsync(int gutschriftId, CancellationToken ct = default);

		/// <summary>
		/// Den Stand zu einer Rechnung — die Zeilen, in denen sie als Ziel
		/// steht. Eine leere Rechnungsnummer kommt leer zurück.
		/// </summary>
		Task<GutschriftBezugStand> FuerRechnungAsync(int rechnungId, string rechnungsnr, CancellationToken ct = default);

		/// <summary>
		/// Ersetzt die Zuordnung der Gutschrift vollständig, in einer Transaktion.
		/// </summary>
		Task ErsetzenAsync(int gutschriftId, IReadOnlyList<GutschriftBezugZeile> zeilen, CancellationToken ct = default);

		/// <summary>
		/// Kandidaten zu Rechnungsnummern. Die Normalisierung liegt bewusst im
		/// Aufrufer.
		/// </summary>
		Task<IReadOnlyList<GutschriftBezugKandidat>> KandidatenAsync(IReadOnlyCollection<string> rechnungsnummern, CancellationToken ct = default);
	}
}
