/*
 * Maps one row of the KategorienWebsite table through Supabase Postgrest attributes and implements
 * INotifyPropertyChanged so listeners see edits. Every mapped property is backed by a private
 * field and writes through SetField. SetField compares the old and new value with Equals, stores
 * the new value and raises PropertyChanged with the calling property's name only when they differ.
 * The text columns come in DE, EN and PL variants for description, name, SEO title, keywords,
 * description, full description and URL. IsNew is derived from id and is not serialized.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

/// <summary>
/// Postgrest queries the table named here; every Column string is spelled exactly like its
/// property, so a column can be found by the member name alone.
/// </summary>
[Table("KategorienWebsite")]
public class KategorieWebsite : BaseModel, INotifyPropertyChanged
{
    // --- backing fields (benannt wie die DB-Spalten) ---
    private int _id;
    /// <summary>
    /// Nullable timestamps, so a freshly constructed instance holds null here rather than
    /// DateTime.MinValue.
    /// </summary>
    private DateTime? _created_at;
    private DateTime? _updated_at;
    /// <summary>
    /// firmaId is a non-nullable long and starts at 0 on a new instance. parentId, sortOrder and
    /// isActive are nullable, so null stays distinct from 0 or false, and SetField treats a change
    /// from null to 0 or false as a real change.
    /// </summary>
    private long _firmaId;
    private long? _parentId;
    private string? _name;
    private int? _sortOrder;
    private bool? _isActive;
    /// <summary>
    /// Each language variant has its own field and column, so setting one raises PropertyChanged
    /// only for that single property.
    /// </summary>
    private string? _BeschreibungDE;
    private string? _BeschreibungEN;
    private string? _BeschreibungPL;
    private string? _BezeichnungDE;
    private string? _BezeichnungEN;
    private string? _BezeichnungPL;
    private string? _seotitleDE;
    private string? _seotitleEN;
    private string? _seotitlePL;
    private string? _seokeywordsDE;
    private string? _seokeywordsEN;
    private string? _seokeywordsPL;
    private string? _seodescriptionDE;
    private string? _seodescriptionEN;
    private string? _seodescriptionPL;
    private string? _seoFullBeschreibungDE;
    private string? _seoFullBeschreibungEN;
    private string? _seoFullBeschreibungPL;
    private string? _seourlDE;
    private string? _seourlEN;
    private string? _seourlPL;
    private string? _imageUrl;

    // --- Events ---
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// [CallerMemberName] fills propertyName with the calling member's name, so a setter that
    /// passes nothing reports its own property. Because the method is virtual, derived classes can
    /// override how the event is raised.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns true only when the value actually changed. Strings compare by content and null
    /// equals null, so assigning the same text twice raises no second event.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The static object.Equals does not throw when either side is null; value types are boxed
        // for the comparison.
        if (Equals(field, value)) return false;
        field = value;
        // The event is raised after the field is stored, so handlers that read the property
        // already see the new value.
        OnPropertyChanged(propertyName);
        return true;
    }

    // --- Model ---
    [PrimaryKey("id", false)]
    public int id
    {
        get => _id;
        // With PrimaryKey("id", false), Postgrest leaves id out of inserts and the database
        // assigns it. Changing id also changes IsNew, but only a notification named "id" is
        // raised, so code watching IsNew has to react to that one.
        set => SetField(ref _id, value);
    }

    [Column("created_at")]
    public DateTime? created_at
    {
        get => _created_at;
        set => SetField(ref _created_at, value);
    }

    [Column("updated_at")]
    public DateTime? updated_at
    {
        get => _updated_at;
        set => SetField(ref _updated_at, value);
    }

    [Column("firmaId")]
    public long firmaId
    {
        get => _firmaId;
        set => SetField(ref _firmaId, value);
    }

    [Column("parentId")]
    public long? parentId
    {
        get => _parentId;
        set => SetField(ref _parentId, value);
    }

    [Column("name")]
    public string? name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    [Column("sortOrder")]
    public int? sortOrder
    {
        get => _sortOrder;
        set => SetField(ref _sortOrder, value);
    }

    [Column("isActive")]
    public bool? isActive
    {
        // A tri-state flag; null, false and true are three different stored values.
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    [Column("BeschreibungDE")]
    public string? BeschreibungDE
    {
        get => _BeschreibungDE;
        set => SetField(ref _BeschreibungDE, value);
    }

    [Column("BeschreibungEN")]
    public string? BeschreibungEN
    {
        get => _BeschreibungEN;
        set => SetField(ref _BeschreibungEN, value);
    }

    [Column("BeschreibungPL")]
    public string? BeschreibungPL
    {
        get => _BeschreibungPL;
        set => SetField(ref _BeschreibungPL, value);
    }

    [Column("BezeichnungDE")]
    public string? BezeichnungDE
    {
        get => _BezeichnungDE;
        set => SetField(ref _BezeichnungDE, value);
    }

    [Column("BezeichnungEN")]
    public string? BezeichnungEN
    {
        get => _BezeichnungEN;
        set => SetField(ref _BezeichnungEN, value);
    }

    [Column("BezeichnungPL")]
    public string? BezeichnungPL
    {
        get => _BezeichnungPL;
        set => SetField(ref _BezeichnungPL, value);
    }

    [Column("seotitleDE")]
    public string? seotitleDE
    {
        get => _seotitleDE;
        set => SetField(ref _seotitleDE, value);
    }

    [Column("seotitleEN")]
    public string? seotitleEN
    {
        get => _seotitleEN;
        set => SetField(ref _seotitleEN, value);
    }

    [Column("seotitlePL")]
    public string? seotitlePL
    {
        get => _seotitlePL;
        set => SetField(ref _seotitlePL, value);
    }

    [Column("seokeywordsDE")]
    public string? seokeywordsDE
    {
        get => _seokeywordsDE;
        set => SetField(ref _seokeywordsDE, value);
    }

    [Column("seokeywordsEN")]
    public string? seokeywordsEN
    {
        get => _seokeywordsEN;
        set => SetField(ref _seokeywordsEN, value);
    }

    [Column("seokeywordsPL")]
    public string? seokeywordsPL
    {
        get => _seokeywordsPL;
        set => SetField(ref _seokeywordsPL, value);
    }

    [Column("seodescriptionDE")]
    public string? seodescriptionDE
    {
        get => _seodescriptionDE;
        set => SetField(ref _seodescriptionDE, value);
    }

    [Column("seodescriptionEN")]
    public string? seodescriptionEN
    {
        get => _seodescriptionEN;
        set => SetField(ref _seodescriptionEN, value);
    }

    [Column("seodescriptionPL")]
    public string? seodescriptionPL
    {
        get => _seodescriptionPL;
        set => SetField(ref _seodescriptionPL, value);
    }

    [Column("seoFullBeschreibungDE")]
    public string? seoFullBeschreibungDE
    {
        get => _seoFullBeschreibungDE;
        set => SetField(ref _seoFullBeschreibungDE, value);
    }

    [Column("seoFullBeschreibungEN")]
    public string? seoFullBeschreibungEN
    {
        get => _seoFullBeschreibungEN;
        set => SetField(ref _seoFullBeschreibungEN, value);
    }

    [Column("seoFullBeschreibungPL")]
    public string? seoFullBeschreibungPL
    {
        get => _seoFullBeschreibungPL;
        set => SetField(ref _seoFullBeschreibungPL, value);
    }

    [Column("seourlDE")]
    public string? seourlDE
    {
        get => _seourlDE;
        set => SetField(ref _seourlDE, value);
    }

    [Column("seourlEN")]
    public string? seourlEN
    {
        get => _seourlEN;
        set => SetField(ref _seourlEN, value);
    }

    [Column("seourlPL")]
    public string? seourlPL
    {
        get => _seourlPL;
        set => SetField(ref _seourlPL, value);
    }

    [Column("imageUrl")]
    public string? imageUrl
    {
        get => _imageUrl;
        // IsNew below has no backing field and no change event of its own. [JsonIgnore] keeps it
        // out of Newtonsoft.Json serialization, so it is not sent with the row.
        set => SetField(ref _imageUrl, value);
    }

    /// <summary>
    /// Lokales UI-Feld: erkennt neue, noch nicht an die DB gesendete Datensätze (id &lt;= 0).
    /// </summary>
    [JsonIgnore]
    public bool IsNew => id <= 0;
}
