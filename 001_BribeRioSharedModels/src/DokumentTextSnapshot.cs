/*
 * Maps one row of "DokumentTextSnapshots": a text stored for a single document under an area name
 * in Bereich, with company, user and creation and update times. The Bereich constants give fixed
 * area names. Each property setter raises PropertyChanged on every assignment, even when the value
 * is unchanged.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
	/// <summary>
	/// Speichert Textbausteine (Einleitungstext, Schlusstext, Sachbearbeiter, Zahlungsausweis)
	/// bezogen auf ein bestimmtes Dokument.
	/// </summary>
	[Table("DokumentTextSnapshots")]
	public class DokumentTextSnapshot : BaseModel, INotifyPropertyChanged
	{
		#region Bereich-Konstanten

		/// <summary>
		/// These are const, so their values are compiled into the code that uses them. Changing a
		/// string means rebuilding those callers, and rows already stored keep the old text.
		/// </summary>
		public const string BereichEinleitungstext = "Einleitungstext";
		public const string BereichSchlusstext = "Schlusstext";
		public const string BereichSachbearbeiter = "Sachbearbeiter";
		/// <summary>Kontaktdaten-Zeilen des Sachbearbeiters (Telefon/Fax/Mobil/Mail), semikolon-getrennt.</summary>
		public const string BereichSachbearbeiterKontakt = "SachbearbeiterKontakt";
		public const string BereichZahlungsausweis = "Zahlungsausweis";
		public const string BereichBelegsprache = "Belegsprache";
		public const string BereichRechnungsanschrift = "Rechnungsanschrift";

		#endregion

		#region Felder

		[PrimaryKey("id")]
		public int ID
		{
			get => id;
			set { id = value; OnPropertyChanged(nameof(ID)); }
		}
		int id;

		[Column("firma_id")]
		public int FirmaID
		{
			get => firmaID;
			set { firmaID = value; OnPropertyChanged(nameof(FirmaID)); }
		}
		int firmaID;

		[Column("user_id")]
		public Guid User_Id
		{
			get => user_id;
			set { user_id = value; OnPropertyChanged(nameof(User_Id)); }
		}
		Guid user_id;

		/// <summary>
		/// The document this text belongs to; together with Bereich it tells which area of which
		/// document the content fills.
		/// </summary>
		[Column("DokumentId")]
		public int DokumentId
		{
			get => dokumentId;
			set { dokumentId = value; OnPropertyChanged(nameof(DokumentId)); }
		}
		int dokumentId;

		/// <summary>
		/// Der Bereich des Textbausteins: "Einleitungstext", "Schlusstext", 
		/// "Sachbearbeiter", "Zahlungsausweis"
		/// </summary>
		[Column("Bereich")]
		public string Bereich
		{
			// Takes any string; nothing in this class limits it to the Bereich constants above.
			get => bereich;
			set { bereich = value; OnPropertyChanged(nameof(Bereich)); }
		}
		string bereich;

		/// <summary>
		/// Der eigentliche Textinhalt. Kann mehrsprachig sein ("de-DE:...;en-GB:...")
		/// </summary>
		[Column("ContentHtml")]
		public string ContentHtml
		{
			get => contentHtml;
			set { contentHtml = value; OnPropertyChanged(nameof(ContentHtml)); }
		}
		string contentHtml;

		/// <summary>
		/// Neither timestamp is set anywhere in this class, so the caller must fill in CreatedUtc
		/// and UpdatedUtc before saving.
		/// </summary>
		[Column("CreatedUtc")]
		public DateTime CreatedUtc
		{
			get => createdUtc;
			set { createdUtc = value; OnPropertyChanged(nameof(CreatedUtc)); }
		}
		DateTime createdUtc;

		[Column("UpdatedUtc")]
		public DateTime UpdatedUtc
		{
			get => updatedUtc;
			set { updatedUtc = value; OnPropertyChanged(nameof(UpdatedUtc)); }
		}
		DateTime updatedUtc;

	

		#endregion

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Callers pass the name through nameof. The method is virtual, so a subclass can hook into
		/// every change.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion


	}
}
