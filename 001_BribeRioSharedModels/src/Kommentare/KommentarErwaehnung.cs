using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kommentare;

/// <summary>
/// Eine Erwaehnung einer Person in einem Kommentar (Tabelle <c>kommentar_erwaehnungen</c>).
/// </summary>
[Table("kommentar_erwaehnungen")]
public class KommentarErwaehnung : BaseModel
{
    /// <summary>Wird von der Datenbank vergeben, nie beim Einfuegen mitgesendet.</summary>
    [PrimaryKey("id", shouldInsert: false)]
    public long Id { get; set; }

    /// <summary>Die Firma, zu der die Zeile gehoert.</summary>
    [Column("firma_id")]
    public long FirmaId { get; set; }

    /// <summary>Der Kommentar, in dem die Erwaehnung steht.</summary>
    [Column("kommentar_id")]
    public long KommentarId { get; set; }

    /// <summary>Das Objekt des Kommentars.</summary>
    [Column("objektid")]
    public long ObjektId { get; set; }

    /// <summary>Die erwaehnte Person.</summary>
    [Column("user_id")]
    public Guid UserId { get; set; }

    /// <summary>
    /// Abgleich compares only UserId, so this column plays no part in reconciling mentions.
    /// </summary>
    [Column("von_user_id")]
    public Guid VonUserId { get; set; }

    /// <summary>
    /// created_at is never sent on insert or update, so the database value stands and setting this
    /// property stores nothing.
    /// </summary>
    [JsonConverter(typeof(UtcTimestamptzConverter))]
    [Column("created_at", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTime ErstelltAm { get; set; }

    /// <summary>Zeitpunkt, zu dem die Erwaehnung erledigt wurde.</summary>
    [JsonConverter(typeof(UtcTimestamptzConverter))]
    [Column("erledigt_am")]
    public DateTime? ErledigtAm { get; set; }

    /// <summary>Das Modul, aus dem der Kommentar stammt.</summary>
    [Column("modul")]
    public string Modul { get; set; } = "";

    /// <summary>Der Titel des kommentierten Objekts.</summary>
    [Column("objekt_titel")]
    public string ObjektTitel { get; set; } = "";

    /// <summary>Der Textausschnitt aus dem Kommentar.</summary>
    [Column("auszug")]
    public string Auszug { get; set; } = "";

    /// <summary>Noch nicht erledigt.</summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IstOffen => !ErledigtAm.HasValue;
}
