using System.Text.Json;
using System.Text.Json.Serialization;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Ansichten;

/// <summary>
/// Gespeicherte Tabellenansicht innerhalb eines Moduls und einer Firma.
/// </summary>
[Table("modul_ansichten")]
public class ModulAnsicht : BaseModel
{
    /// <summary>
    /// Primärschlüssel der Ansicht.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    /// <summary>
    /// Firma, zu der die Ansicht gehört.
    /// </summary>
    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>
    /// Modul/Entität der Ansicht, z. B. Kunden.
    /// </summary>
    [Column("modul")]
    public string Modul { get; set; } = "Kunden";

    /// <summary>
    /// Anzeigename der Ansicht.
    /// </summary>
    [Column("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Freigabeart der Ansicht, standardmäßig privat.
    /// </summary>
    [Column("freigabe")]
    public string Freigabe { get; set; } = "privat";

    /// <summary>
    /// Besitzer bei Privat-Ansichten.
    /// </summary>
    [Column("owner_user_id")]
    public Guid OwnerUserId { get; set; }

    /// <summary>
    /// Freigegebene Rollen als JSON-Array.
    /// </summary>
    [Column("freigabe_rollen_json")]
    public string FreigabeRollenJson { get; set; } = "[]";

    /// <summary>
    /// Freigegebene Benutzervorgaben als JSON-Array.
    /// </summary>
    [Column("freigabe_benutzer_json")]
    public string FreigabeBenutzerJson { get; set; } = "[]";

    /// <summary>
    /// Optionale Beschreibung für Administratoren.
    /// </summary>
    [Column("beschreibung")]
    public string? Beschreibung { get; set; }

    /// <summary>
    /// Strukturierte Ansichtsdefinition als JSON.
    /// </summary>
    [Column("definition_json")]
    public string DefinitionJson { get; set; } = "{}";

    /// <summary>
    /// Erstellungszeitpunkt.
    /// </summary>
    [Column("erstellt")]
    public DateTime Erstellt { get; set; }

    /// <summary>
    /// Zeitpunkt der letzten Änderung.
    /// </summary>
    [Column("geaendert")]
    public DateTime Geaendert { get; set; }
}

/// <summary>
/// Versionierte JSON-Definition einer Modulansicht.
/// </summary>
public sealed class ModulAnsichtDefinition
{
    /// <summary>
    /// Web defaults read names case-insensitively, and the JsonPropertyName attributes fix the
    /// written names. Null members such as Limit, SpaltenKey, Label or Breite are left out when
    /// writing, so saved JSON carries only the values that were set.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Sichtbare Spalten in Anzeigereihenfolge und mit Breiten.
    /// </summary>
    [JsonPropertyName("spalten")]
    public List<ModulAnsichtSpalte> Spalten { get; set; } = new();

    /// <summary>
    /// Mehrstufige Sortierung, erste Stufe entscheidet zuerst.
    /// </summary>
    [JsonPropertyName("sortierung")]
    public List<ModulAnsichtSortierung> Sortierung { get; set; } = new();

    /// <summary>
    /// UND-verknüpfte Filterbedingungen.
    /// </summary>
    [JsonPropertyName("filter")]
    public List<ModulAnsichtFilter> Filter { get; set; } = new();

    /// <summary>
    /// Optionales Maximum für geladene Zeilen.
    /// </summary>
    [JsonPropertyName("limit")]
    public int? Limit { get; set; }

    /// <summary>
    /// Versionsnummer dieser Definition, aktuell 1.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Serialisiert diese Definition als JSON-Zeichenkette.
    /// </summary>
    public string ZuJson() => JsonSerializer.Serialize(this, JsonOpts);

    /// <summary>
    /// Deserialisiert eine Definition oder liefert eine leere Version 1.
    /// </summary>
    public static ModulAnsichtDefinition AusJson(string? json)
    {
        // Null, empty or blank text gives an empty definition with Version 1 instead of throwing.
        // New or never-saved views therefore start with no columns, sorting or filters.
        if (string.IsNullOrWhiteSpace(json))
            return new ModulAnsichtDefinition();
        try
        {
            // The JSON literal null deserializes to null, which is replaced here, so callers
            // always get an instance. Members absent from the JSON keep their initializers, so a
            // document without "version" still reads as Version 1.
            return JsonSerializer.Deserialize<ModulAnsichtDefinition>(json, JsonOpts) ?? new ModulAnsichtDefinition();
        }
        catch (JsonException)
        {
            // Malformed JSON falls back to an empty definition, so the saved columns, sorting and
            // filters are dropped without an error. Only JsonException is caught, and any other
            // exception reaches the caller.
            return new ModulAnsichtDefinition();
        }
    }
}

/// <summary>
/// Sichtbare Ansichtsspalte und ihr Abfragefeld.
/// </summary>
public sealed class ModulAnsichtSpalte
{
    /// <summary>
    /// Spaltenart: feld (Tabellen/Objektfelder) oder kennzahl (Aggregat+Feld im Key).
    /// </summary>
    [JsonPropertyName("art")]
    public string Art { get; set; } = "feld";

    /// <summary>
    /// Eindeutiger Spaltenschlüssel wie nachname, aufgaben_option:bezeichnung oder aufgaben_max_wert:geplantesende.
    /// </summary>
    [JsonPropertyName("spaltenKey")]
    public string? SpaltenKey { get; set; }

    /// <summary>
    /// Kennzahlart bei art=kennzahl (z. B. max_wert).
    /// </summary>
    [JsonPropertyName("kennzahl")]
    public string? Kennzahl { get; set; }

    /// <summary>
    /// Parameterisierung der Auflösung, z. B. aufgaben_typ_feld für verknüpfte Aufgabenkennzahlen.
    /// </summary>
    [JsonPropertyName("parameter")]
    public Dictionary<string, string> Parameter { get; set; } = new();

    /// <summary>
    /// Name des Entitätsfelds, z. B. nachname oder breite.
    /// </summary>
    [JsonPropertyName("feld")]
    public string? Feld { get; set; }

    /// <summary>
    /// Optionale Beschriftung der Spalte.
    /// </summary>
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    /// <summary>
    /// Optionale Spaltenbreite im Datenraster.
    /// </summary>
    [JsonPropertyName("breite")]
    public double? Breite { get; set; }

    /// <summary>
    /// True, wenn die Spalte in der gespeicherten Ansicht sichtbar ist.
    /// </summary>
    [JsonPropertyName("sichtbar")]
    public bool Sichtbar { get; set; } = true;
}

/// <summary>
/// Sortierstufe einer gespeicherten Ansicht.
/// </summary>
public sealed class ModulAnsichtSortierung
{
    /// <summary>
    /// Schlüssel der zu sortierenden Spalte.
    /// </summary>
    [JsonPropertyName("spaltenKey")]
    public string SpaltenKey { get; set; } = "";

    /// <summary>
    /// Richtung: aufsteigend oder absteigend.
    /// </summary>
    [JsonPropertyName("richtung")]
    public string Richtung { get; set; } = "aufsteigend";
}

/// <summary>
/// Serverseitige Filterbedingung für eine Ansichtsspalte.
/// </summary>
public sealed class ModulAnsichtFilter
{
    /// <summary>
    /// Schlüssel der zu filternden Spalte.
    /// </summary>
    [JsonPropertyName("spaltenKey")]
    public string SpaltenKey { get; set; } = "";

    /// <summary>
    /// Unterstützt =, !=, >, >=, &lt;, &lt;=, enthaelt und beginnt_mit.
    /// </summary>
    [JsonPropertyName("op")]
    public string Op { get; set; } = "=";

    /// <summary>
    /// Zu prüfender Wert als String.
    /// </summary>
    [JsonPropertyName("wert")]
    public string Wert { get; set; } = "";
}
