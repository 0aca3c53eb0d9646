using System;
using Newtonsoft.Json;
using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
	/// <summary>
	/// Supabase-Tabelle `inventur_kampagne_protokoll` – das Protokoll einer
	/// Inventur-Kampagne.
	/// <para>
	/// Ändern sich die Umfänge, Zuständigkeiten oder der Status der Kampagne, wird ein
	/// neuer Eintrag angehängt. So lässt sich nachvollziehen, wer was wann geändert hat.
	/// </para>
	/// </summary>
	[Table("inventur_kampagne_protokoll")]
	public sealed class InventurKampagneProtokollEintrag : BaseModel
	{
		public const int TextMaximum = 200;
		public const int LangtextMaximum = 1000;

		/// <summary>
		/// The second argument keeps the id out of inserts, so the database assigns it. A new entry
		/// still holds 0 here until it is read back.
		/// </summary>
		[PrimaryKey("id", false)]
		public int Id { get; set; }

		[Column("firma_id")]
		public int FirmaId { get; set; }

		[Column("kampagne_id")]
		public int KampagneId { get; set; }

		/// <summary>
		/// Der rohe Spaltenwert. <c>Aktion</c> ist die typisierte Sicht darauf und wird
		/// nicht serialisiert.
		/// </summary>
		[Column("aktion")]
		public int AktionInt { get; set; }

		/// <summary>
		/// Only the raw AktionInt reaches the column. Without this attribute, the enum view would
		/// also be serialized.
		/// </summary>
		[JsonIgnore]
		public InventurKampagneProtokollAktion Aktion
		{
			// The cast is unchecked. A value the enum does not define passes through as a bare
			// number and is not rejected.
			get  => (InventurKampagneProtokollAktion) AktionInt;
			set  => AktionInt = (int) value;
		}

		[Column("von_status")]
		public int? VonStatus { get; set; }

		[Column("nach_status")]
		public int? NachStatus { get; set; }

		/// <summary>
		/// Anzahl, wo sie zur Sache gehört.
		/// </summary>
		[Column("anzahl")]
		public int? Anzahl { get; set; }

		/// <summary>
		/// Die Fassung VOR der Änderung.
		/// </summary>
		[Column("vorher")]
		public string Vorher { get; set; }

		/// <summary>Die Fassung NACH der Änderung.</summary>
		[Column("nachher")]
		public string Nachher { get; set; }

		/// <summary>Der Grund der Änderung.</summary>
		[Column("begruendung")]
		public string Begruendung { get; set; }

		[Column("detail")]
		public string Detail { get; set; }

		/// <summary>
		/// Null when no user can be assigned. BenutzerName then still defaults to an empty string,
		/// not null.
		/// </summary>
		[Column("benutzer_id")]
		public System.Guid? BenutzerId { get; set; }

		/// <summary>
		/// Zeitpunkt des Vorgangs.
		/// </summary>
		[Column("zeitpunkt")]
		public DateTime Zeitpunkt { get; set; }

		/// <summary>
		/// Anzeigename des Benutzers (`benutzer_name`).
		/// </summary>
		[Column("benutzer_name")]
		public string BenutzerName { get; set; } = "";

		/// <summary>
		/// Eine flache Kopie des Eintrags.
		/// </summary>
		public InventurKampagneProtokollEintrag Kopie()
			=> (InventurKampagneProtokollEintrag) MemberwiseClone();
	}
}
