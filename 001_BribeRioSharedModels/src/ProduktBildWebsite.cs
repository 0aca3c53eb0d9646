/*
 * Maps a row of the ProduktBilderWebsite table through the Supabase Postgrest model attributes and
 * reports property changes for data binding. Each setter returns early when the value is
 * unchanged, so PropertyChanged fires only on real changes. The string setters turn null into an
 * empty string before comparing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

/// <summary>
/// Website-Galerie-Bild.
/// </summary>
[Table("ProduktBilderWebsite")]
public class ProduktBildWebsite : BaseModel, INotifyPropertyChanged
{
    private int id;
    private DateTime createdAt;
    private int firmaId;
    private Guid? user_Id;
    private int artikelId;
    private int? kategorieId;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the name of the calling property, so the setters pass no argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// The false flag keeps id out of insert payloads, leaving the key to the database.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get => id; set { if (id == value) return; id = value; OnPropertyChanged(); } }

    [Column("created_at")]
    public DateTime CreatedAt { get => createdAt; set { if (createdAt == value) return; createdAt = value; OnPropertyChanged(); } }

    [Column("firma_id")]
    public int FirmaId { get => firmaId; set { if (firmaId == value) return; firmaId = value; OnPropertyChanged(); } }

    [Column("user_id")]
    public Guid? User_Id { get => user_Id; set { if (user_Id == value) return; user_Id = value; OnPropertyChanged(); } }

    /// <summary>
    /// Column names are matched literally, including mixed forms such as Artikel_Id and
    /// kategorieId.
    /// </summary>
    [Column("Artikel_Id")]
    public int ArtikelId { get => artikelId; set { if (artikelId == value) return; artikelId = value; OnPropertyChanged(); } }

    [Column("kategorieId")]
    public int? KategorieId { get => kategorieId; set { if (kategorieId == value) return; kategorieId = value; OnPropertyChanged(); } }

    private string bildName = string.Empty;
    /// <summary>Dateiname der Bilddatei; null/leer ⇒ Eintrag ohne Foto</summary>
    [Column("BildName")]
    public string BildName { get => bildName; set { var v = value ?? string.Empty; if (bildName == v) return; bildName = v; OnPropertyChanged(); } }

    private int sortNr;
    [Column("SortNr")]
    public int SortNr { get => sortNr; set { if (sortNr == value) return; sortNr = value; OnPropertyChanged(); } }

    private string bildUrl = string.Empty;
    /// <summary>Direkte Bild-URL</summary>
    [Column("BildUrl")]
    public string BildUrl { get => bildUrl; set { var v = value ?? string.Empty; if (bildUrl == v) return; bildUrl = v; OnPropertyChanged(); } }

    private byte[] rowVer = Array.Empty<byte>();

    private string rowVerJson = string.Empty;
}
