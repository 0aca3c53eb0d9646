using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

/// <summary>
/// Wirtschaftsgut des Anlagevermögens. Eine Zeile je Anlagegut.
/// </summary>
[Table("anlagegueter")]
public class Anlagegut : BaseModel
{
    /// <summary>
    /// The id is left out of inserts and the database assigns it, so the 0 on a new instance is not
    /// written.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("bezeichnung")]
    public string Bezeichnung { get; set; } = string.Empty;

    /// <summary>
    /// This has no initializer, so a new instance holds null here, unlike Bezeichnung.
    /// </summary>
    [Column("beschreibung")]
    public string Beschreibung { get; set; }

    [Column("anschaffungsdatum")]
    public DateTime Anschaffungsdatum { get; set; }

    [Column("inbetriebnahme_datum")]
    public DateTime? InbetriebnahmeDatum { get; set; }

    [Column("anschaffungskosten_netto")]
    public decimal AnschaffungskostenNetto { get; set; }

    [Column("nicht_abziehbare_ust")]
    public decimal NichtAbziehbareUst { get; set; }

    /// <summary>
    /// This is stored as its own column. Nothing in this class keeps it in step with the two
    /// amounts above.
    /// </summary>
    [Column("bemessungsgrundlage")]
    public decimal Bemessungsgrundlage { get; set; }

    [Column("kategorie")]
    public string Kategorie { get; set; }

    [Column("nutzungsdauer_monate")]
    public int NutzungsdauerMonate { get; set; }

    [Column("methode")]
    public AfaMethode Methode { get; set; } = AfaMethode.Linear;

    [Column("afa_beginn")]
    public DateTime AfaBeginn { get; set; }

    [Column("betrieblicher_anteil")]
    public decimal BetrieblicherAnteil { get; set; } = 100;

    [Column("abgang_datum")]
    public DateTime? AbgangDatum { get; set; }

    /// <summary>
    /// This column uses the default null handling, so a null here is left out of the written row.
    /// The columns marked Include send null explicitly, so clearing them also clears the stored
    /// value.
    /// </summary>
    [Column("abgang_erloes")]
    public decimal? AbgangErloes { get; set; }

    /// <summary>Art des Abgangs.</summary>
    [Column("abgang_art", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
    public AnlageAbgangArt? AbgangArt { get; set; }

    [Column("quell_beleg_id")]
    public int? QuellBelegId { get; set; }

    /// <summary>Steuerdaten der Anlage als JSON.</summary>
    [Column("anlage_steuerdaten_json")]
    public string? AnlageSteuerdatenJson { get; set; }

    /// <summary>Kennung der Rechenregeln, nach denen die Absetzung berechnet wurde.</summary>
    [Column("regel_version")]
    public string? RegelVersion { get; set; }

    /// <summary>Inventarnummer oder eine andere vom Steuerberater verwendete Kennung.</summary>
    [Column("inventarnummer", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
    public string? Inventarnummer { get; set; }

    /// <summary>Standort des Wirtschaftsguts.</summary>
    [Column("standort", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
    public string? Standort { get; set; }

    /// <summary>Inventar-/Ordnungsnummer in einheitlicher Darstellung (leer wird zu NULL).</summary>
    public static string? Ordnungsangabe(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Vergleichsschlüssel der Inventarnummer.
    /// Groß-/Kleinschreibung wird nicht unterschieden.
    /// </summary>
    public static string? InventarSchluessel(string? inventarnummer) =>
        Ordnungsangabe(inventarnummer)?.ToLowerInvariant();

    /// <summary>AfA-Satz des Wirtschaftsguts.</summary>
    [Column("afa_satz", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
    public decimal? AfaSatz { get; set; }

    /// <summary>Wirtschaftsjahr, ab dem auf lineare Absetzung gewechselt wird.</summary>
    [Column("wechsel_linear_ab", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
    public int? WechselLinearAb { get; set; }

    /// <summary>
    /// This is not nullable, so an unset value is DateTime.MinValue and is written as such.
    /// </summary>
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; }

    /// <summary>Benutzer, der den Datensatz angelegt hat.</summary>
    [Column("erstellt_von")]
    public Guid? ErstelltVon { get; set; }

    /// <summary>Flache Kopie des Anlageguts.</summary>
    public Anlagegut Kopie() => (Anlagegut)MemberwiseClone();
}
