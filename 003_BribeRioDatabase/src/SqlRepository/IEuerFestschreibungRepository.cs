using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.Database.SqlRepository
{
	/// <summary>
	/// Die Festschreibung der abgegebenen EÜR. Eigenes Interface, kein Erweitern
	/// des großen Dokumenten-Ports: die Tabellen haben mit Dokumenten nichts zu tun.
	/// </summary>
	public interface IEuerFestschreibungRepository
	{
		/// <summary>
		/// Schreibt eine neue, nach außen abgegebene Fassung samt Zeilen. Hat eine
		/// andere Client-Instanz inzwischen eine Fassung gesetzt, bleibt keine neue
		/// Zeile zurück und das Ergebnis meldet den veralteten Stand.
		/// </summary>
		Task<EuerFestschreibungSchreibErgebnis> AnlegenAsync(EuerFestschreibung kopf, IEnumerable<EuerFestschreibungZeile> zeilen);

		/// <summary>Alle Festschreibungen des Jahres, ohne die Zeilen, chronologisch.</summary>
		Task<List<EuerFestschreibung>> GetFuerJahrAsync(int wirtschaftsjahr);

		/// <summary>Die geltende Festschreibung des Jahres oder 'null', wenn keine da ist.</summary>
		Task<EuerFestschreibung?> GetGeltendeAsync(int wirtschaftsjahr);

		/// <summary>Die Zeilen einer Festschreibung in gepflegter Reihenfolge.</summary>
		Task<List<EuerFestschreibungZeile>> GetZeilenAsync(int festschreibungId);

		/// <summary>
		/// Prüft, ob die Festschreibungstabellen nur Einfügen zulassen, ohne eine
		/// Zeile anzulegen.
		/// </summary>
		Task<EuerNurEinfuegenBefund> NurEinfuegenGesichertAsync();
	}
}
