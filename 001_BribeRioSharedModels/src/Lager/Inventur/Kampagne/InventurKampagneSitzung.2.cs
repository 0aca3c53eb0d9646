using System;
using Newtonsoft.Json;
using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
	/// <summary>
	/// Supabase-Tabelle `inventur_kampagne_sitzungen` – die Zuordnung einer Inventur-Sitzung
	/// zu einer Inventur-Kampagne und einem Lagerort.
	/// </summary>
	[Table("inventur_kampagne_sitzungen")]
	public sealed class InventurKampagneSitzung : BaseModel
	{
		/// <summary>
		/// The database assigns the id on insert. A new Sitzung keeps 0 until it is read back.
		/// </summary>
		[PrimaryKey("id", false)]
		public int Id { get; set; }

		[Column("firma_id")]
		public int FirmaId { get; set; }

		[Column("kampagne_id")]
		public int KampagneId { get; set; }

		[Column("inventur_id")]
		public int InventurId { get; set; }

		[Column("lagerort_id")]
		public int LagerortId { get; set; }

		/// <summary>
		/// Der rohe Spaltenwert. <c>Art</c> ist die typisierte Sicht darauf und wird
		/// nicht serialisiert.
		/// </summary>
		[Column("art")]
		public int ArtInt { get; set; }

		[JsonIgnore]
		public InventurKampagneSitzungArt Art
		{
			// The cast is unchecked. Unknown values stored in art come through unchanged.
			get  => (InventurKampagneSitzungArt) ArtInt;
			set  => ArtInt = (int) value;
		}

		[Column("zugeordnet_am")]
		public DateTime ZugeordnetAm { get; set; }

		/// <summary>
		/// Shallow copy: all fields are value types, strings or DateTime, so the copy shares no
		/// mutable state.
		/// </summary>
		public InventurKampagneSitzung Kopie()
			=> (InventurKampagneSitzung) MemberwiseClone();
	}
}
