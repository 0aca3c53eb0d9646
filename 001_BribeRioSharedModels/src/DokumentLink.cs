using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels.Utils.Attributs;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels
{
	/// <summary>
	/// Verknüpfung zwischen zwei Dokumenten (vorher nachher Beziehung)
	/// </summary>
	[Table("dokument_links")]
	public class DokumentLink : BaseModel, INotifyPropertyChanged
	{
		#region Felder

		/// <summary>
		/// Nullable key; the parameter constructor leaves it null for a link that has no row yet.
		/// </summary>
		[PrimaryKey("id")]
		public int? Id
		{
			get => id;
			set { id = value; OnPropertyChanged(); }
		}
		int? id;

		[Column("firma_id")]
		public int FirmaId
		{
			get => firmaId;
			set { firmaId = value; OnPropertyChanged(); }
		}
		int firmaId;

		[Column("from_dokument_id")]
		public int FromDokumentId
		{
			get => fromDokumentId;
			set { fromDokumentId = value; OnPropertyChanged(); }
		}
		int fromDokumentId;

		[Column("to_dokument_id")]
		public int ToDokumentId
		{
			get => toDokumentId;
			set { toDokumentId = value; OnPropertyChanged(); }
		}
		int toDokumentId;

		[Column("link_type")]
		public string LinkType
		{
			get => linkType;
			set { linkType = value; OnPropertyChanged(); }
		}
		string linkType;

		[Column("created_at")]
		public DateTime CreatedAt
		{
			get => createdAt;
			set { createdAt = value; OnPropertyChanged(); }
		}
		DateTime createdAt;

		[Column("created_by_user_id")]
		public Guid? CreatedByUserId
		{
			get => createdByUserId;
			set { createdByUserId = value; OnPropertyChanged(); }
		}
		Guid? createdByUserId;

		[Column("meta_json")]
		public string MetaJson
		{
			get => metaJson;
			set { metaJson = value; OnPropertyChanged(); }
		}
		string metaJson;

		#endregion

		#region Navigation (nur Anzeige/Komfort; nicht persistieren)

		[JsonIgnore, SQLiteIgnore]
		public Dokument FromDokument
		{
			get => fromDokument;
			// Also raises the event for FromDokText, because that text is computed from this
			// reference. Setting only FromDokumentId does not notify it.
			set { fromDokument = value; OnPropertyChanged(); OnPropertyChanged(nameof(FromDokText)); }
		}
		Dokument fromDokument;

		[JsonIgnore, SQLiteIgnore]
		public Dokument ToDokument
		{
			get => toDokument;
			set { toDokument = value; OnPropertyChanged(); OnPropertyChanged(nameof(ToDokText)); }
		}
		Dokument toDokument;
		#endregion

		#region Ableitungen (HMI)

		/// <summary>
		/// Falls back to the bare id when no document is attached. With FromDokumentId 42 and no
		/// FromDokument it gives "#42"; with a loaded document it gives its DokumentTyp and Nr,
		/// separated by a space.
		/// </summary>
		[JsonIgnore, SQLiteIgnore]
		public string FromDokText => FromDokument is null ? $"#{FromDokumentId}" : $"{FromDokument.DokumentTyp} {FromDokument.Nr}";

		[JsonIgnore, SQLiteIgnore]
		public string ToDokText => ToDokument is null ? $"#{ToDokumentId}" : $"{ToDokument.DokumentTyp} {ToDokument.Nr}";

		#endregion

		#region Ctor

		public DokumentLink() { }

		public DokumentLink(
			int firmaId,
			int fromDokumentId,
			int toDokumentId,
			string linkType,
			Guid? createdByUserId = null,
			string metaJson = null)
		{
			Id = null;
			FirmaId = firmaId;
			FromDokumentId = fromDokumentId;
			ToDokumentId = toDokumentId;
			LinkType = linkType;
			// Stamped from the local clock in UTC when the object is built, not when it is saved.
			CreatedAt = DateTime.UtcNow;
			CreatedByUserId = createdByUserId;
			MetaJson = metaJson;
		}

		#endregion

		#region Utils

		public DokumentLink Clone() => (DokumentLink)MemberwiseClone();
		#endregion

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Called without arguments from a setter, CallerMemberName supplies that property's name.
		/// </summary>
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		#endregion
	}
}
