using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
	/// <summary>
	/// Supabase-Tabelle `inventur_positionen` – die Bewertung einer Position in einer
	/// Inventur mit dem gebuchten EK (`ek_netto_gebucht`).
	/// </summary>
	[Table("inventur_positionen")]
	public sealed class InventurPositionBewertung : BaseModel
	{
		/// <summary>
		/// The database assigns the id; only existing rows are read or updated here.
		/// </summary>
		[PrimaryKey("id", false)]
		public int Id { get; set; }

		[Column("firma_id")]
		public int FirmaId { get; set; }

		[Column("inventur_id")]
		public int InventurId { get; set; }

		[Column("produkt_id")]
		public int ProduktId { get; set; }

		/// <summary>
		/// EK NETTO je Einheit, wie gebucht.
		/// </summary>
		[Column("ek_netto_gebucht")]
		[SqlDecimal(18, 4)]
		public decimal? EkNettoGebucht { get; set; }

		public InventurPositionBewertung Kopie()
			=> (InventurPositionBewertung) MemberwiseClone();
	}
}
