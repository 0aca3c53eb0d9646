using BribeRio.SharedModels.Kontenplan;

namespace BribeRio.Database.SqlRepository
{
	/// <summary>
	/// Kontenplan-Sicht über den externen Kontenrahmen (ausschließlich Lesezugriff).
	/// </summary>
	public interface IKontenplanRepository
	{
		/// <summary>
		/// Die kontenrahmengeführten Stammzeilen auflösen.
		/// </summary>
		Task<KontenplanErgaenzung> ErgaenzenAsync(CancellationToken ct = default);


		/// <summary>
		/// Eine Seite der Personenkontensicht, gefiltert nach Kontoart, Suchtext,
		/// Jahr und auf Wunsch nur bebuchte Konten.
		/// </summary>
		Task<KontenplanPersonenSeite> PersonenSeiteAsync(
			KontenplanKontoart? art, string suche, int? jahr, bool nurBebucht, int offset, int limit, CancellationToken ct = default);


		/// <summary>
		/// Die im Buchungsjahr bebuchten Kontonummern — Grundlage des Bebucht-Filters.
		/// </summary>
		Task<IReadOnlySet<string>> BebuchtAsync(int jahr, CancellationToken ct = default);
	}
}
