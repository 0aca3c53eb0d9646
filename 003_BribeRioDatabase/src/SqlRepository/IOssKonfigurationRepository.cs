using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository
{
	/// <summary>
	/// Die Einstellungen aus dem OSS-Einstellungsdialog und die Steuersatzregeln.
	/// </summary>
	public interface IOssKonfigurationRepository
	{
		/// <summary>Die gespeicherte Konfiguration, oder Grunddaten, wenn noch nichts da ist.</summary>
		Task<OssKonfiguration> LadeAsync();

		/// <summary>Die gespeicherte Konfiguration mit ihrem Versionsstand.</summary>
		Task<OssKonfigurationsStand> LadeStandAsync();

		/// <summary>
		/// Schreibt die Konfiguration (Steuernummer, Behörde, Kurslieferant,
		/// Serverpfade, Namensmuster, Standards ...).
		/// </summary>
		Task<OssKonfiguration> SpeichereAsync(OssKonfigurationsStand stand, string benutzer);

		// ----------------------------------------------------------------------
		// Steuersatzregeln
		// ----------------------------------------------------------------------

		/// <summary>Alle Regeln, nach Geltungsbeginn geordnet.</summary>
		Task<IReadOnlyList<VatRateRule>> LadeSteuersaetzeAsync();

		/// <summary>
		/// Legt eine Regel an (Id = 0) oder ändert sie.
		/// </summary>
		Task<VatRateRule> SpeichereSteuersatzAsync(VatRateRule regel, string benutzer);

		/// <summary>
		/// Löscht eine Regel.
		/// </summary>
		Task<bool> LoescheSteuersatzAsync(long id);

		/// <summary>
		/// Entfernt eine Regel versionsprüfungsgeschützt.
		/// </summary>
		Task<bool> EntferneSteuersatzAsync(VatRateRule regel);
	}
}
