/*
 * Defines the persisted EÜR form state and the 2026 field catalog it refers to. The catalog is
 * read once from an embedded JSON resource into field definitions, each with its page placements,
 * and is looked up by id. EuerFormularFeld resolves its definition through that lookup on every
 * access. EuerFormularQuellzuordnung decides which money fields may receive source amounts, which
 * source keys may go to which fields, and what sign an amount takes in the form. EuerFormularStand
 * bundles the header data, field values, source positions, deduction cases and notes, plus the
 * optional Aveuer and Sz working states.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

/// <summary>
/// One catalog entry, read from the embedded JSON through snake_case keys that differ from the
/// property names, so changing a JsonPropertyName stops that value from being read.
/// </summary>
public sealed class EuerFormularFeldDefinition
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("form")] public string Formular { get; set; } = "";
    [JsonPropertyName("official_row")] public int Zeile { get; set; }
    [JsonPropertyName("official_code")] public string Kennzahl { get; set; } = "";
    [JsonPropertyName("label")] public string Bezeichnung { get; set; } = "";
    [JsonPropertyName("subsection")] public string? Untergruppe { get; set; }
    /// <summary>
    /// Compared with the literal "money" both to build Geldfelder and to decide source targets, so
    /// any other value leaves the field out of both.
    /// </summary>
    [JsonPropertyName("data_type")] public string Datentyp { get; set; } = "";
    [JsonPropertyName("role")] public string? Rolle { get; set; }
    [JsonPropertyName("options")] public Dictionary<string, string>? Options { get; set; }
    /// <summary>
    /// A computed field is never a source target, whatever its form or row.
    /// </summary>
    [JsonPropertyName("computed")] public bool IstBerechnet { get; set; }
    /// <summary>Nur nach expliziter Zuordnung zugelassen; niemals aus einer amtlichen Formel herleitbar.</summary>
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public bool IstQuellziel => EuerFormularQuellzuordnung.IstZiel(this);
    [JsonPropertyName("calculation")] public string? Formel { get; set; }
    /// <summary>
    /// Defaults to an empty list, so an entry without "placements" still has a non-null list.
    /// </summary>
    [JsonPropertyName("placements")] public List<EuerFormularPlatzierung> Platzierungen { get; set; } = [];
}

/// <summary>
/// Where a field's value is drawn on a page. The JSON key marks OriginalSeite as zero-based, and
/// the separate source and output page indices let the two differ. Both digit-center lists default
/// to empty.
/// </summary>
public sealed class EuerFormularPlatzierung
{
    [JsonPropertyName("source_zero_based_index")] public int OriginalSeite { get; set; }
    [JsonPropertyName("output_page_index")] public int AusgabeSeite { get; set; }
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("top")] public double Oben { get; set; }
    [JsonPropertyName("right")] public double Rechts { get; set; }
    [JsonPropertyName("bottom")] public double Unten { get; set; }
    [JsonPropertyName("baseline_recommended")] public double Grundlinie { get; set; }
    [JsonPropertyName("font_size_recommended")] public double Schriftgroesse { get; set; }
    [JsonPropertyName("split_x")] public double TrennX { get; set; }
    [JsonPropertyName("euro_digit_centers")] public List<double> EuroZiffern { get; set; } = [];
    [JsonPropertyName("cent_digit_centers")] public List<double> CentZiffern { get; set; } = [];
}

/// <summary>
/// Static members initialize in textual order: Json first, then Felder parses it, then Geldfelder
/// and NachId derive from Felder. Moving a declaration above something it reads would make it see
/// null. A missing resource, an absent "fields" property or a duplicate id surfaces as a type
/// initialization exception on first use of the class.
/// </summary>
public static class EuerFormularKatalog2026
{
    public const string ResourceName = "BribeRio.Euer.Katalog2026.json";

    public static string Json { get; } = Lesen();
    /// <summary>
    /// Only the "fields" array of the root object is deserialized; any other root property stays
    /// available only through the raw Json text.
    /// </summary>
    public static IReadOnlyList<EuerFormularFeldDefinition> Felder { get; } =
        JsonSerializer.Deserialize<List<EuerFormularFeldDefinition>>(
            System.Text.Json.JsonDocument.Parse(Json).RootElement.GetProperty("fields").GetRawText())!.AsReadOnly();
    public static IReadOnlyList<EuerFormularFeldDefinition> Geldfelder { get; } =
        Felder.Where(f => f.Datentyp == "money").ToList().AsReadOnly();
    /// <summary>
    /// Ordinal keys make id lookup case-sensitive, and ToDictionary throws if two entries share an
    /// id.
    /// </summary>
    private static readonly Dictionary<string, EuerFormularFeldDefinition> NachId =
        Felder.ToDictionary(f => f.Id, StringComparer.Ordinal);

    /// <summary>
    /// An unknown id throws ArgumentException instead of returning null, so
    /// EuerFormularFeld.Definition fails at once on an id that is not in the catalog.
    /// </summary>
    public static EuerFormularFeldDefinition Feld(string id) =>
        NachId.TryGetValue(id, out var feld) ? feld : throw new ArgumentException("Unbekanntes amtliches Formularfeld: " + id);

    private static string Lesen()
    {
        // The name must match the embedded resource's logical name exactly; otherwise the stream
        // is null and an InvalidOperationException is thrown.
        using var stream = typeof(EuerFormularKatalog2026).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("EÜR-Katalog fehlt.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

/// <summary>
/// AV26 fields are source targets only through membership in the three id sets, while E26 fields
/// are targets by row number alone.
/// </summary>
internal static class EuerFormularQuellzuordnung
{
    private static readonly HashSet<string> Abschreibungen = new(StringComparer.Ordinal)
    {
        "AV26_012_113", "AV26_013_114", "AV26_019_124", "AV26_031_214", "AV26_037_324",
        "AV26_043_403", "AV26_044_404", "AV26_051_413", "AV26_052_414", "AV26_058_423",
        "AV26_059_424", "AV26_065_434", "AV26_069_444", "AV26_073_454", "AV26_077_464",
        "AV26_081_474", "E26_037_132"
    };
    private static readonly HashSet<string> BuchwertAbgaenge = new(StringComparer.Ordinal)
    {
        "AV26_007_105", "AV26_014_115", "AV26_020_125", "AV26_026_205", "AV26_032_215",
        "AV26_038_325", "AV26_045_405", "AV26_053_415", "AV26_060_425", "AV26_086_505",
        "AV26_091_515"
    };
    private static readonly HashSet<string> Anschaffungen = new(StringComparer.Ordinal)
    {
        "AV26_006_102", "AV26_011_112", "AV26_018_122", "AV26_025_202", "AV26_030_212",
        "AV26_036_322", "AV26_042_402", "AV26_050_412", "AV26_057_422", "AV26_064_432",
        "AV26_085_502", "AV26_090_512"
    };

    /// <summary>
    /// Traced for an E26 money field that is not computed: row 12 gives true, row 13 false, rows 22
    /// to 28 false, row 43 false and row 107 true. For AV26 the row is ignored and only set
    /// membership counts. Any other form gives false.
    /// </summary>
    internal static bool IstZiel(EuerFormularFeldDefinition f)
    {
        if (f.IstBerechnet || f.Datentyp != "money") return false;
        if (f.Formular == "AV26") return Abschreibungen.Contains(f.Id) || BuchwertAbgaenge.Contains(f.Id) || Anschaffungen.Contains(f.Id);
        return f.Formular == "E26" && (f.Zeile is >= 12 and <= 21 && f.Zeile != 13 ||
               f.Zeile is >= 29 and <= 72 && f.Zeile != 43 || f.Zeile is 107 or 108);
    }
    /// <summary>
    /// The target must first pass IstZiel. Four source keys are each tied to exactly one field id.
    /// Depreciation, AssetDisposalBookValue and AssetAcquisition are limited to their own set, and
    /// NeutralTransfer is never allowed. Every other key may go to any E26 target but to no AV26
    /// field.
    /// </summary>
    internal static bool IstZulaessig(EuerFieldKey quelle, EuerFormularFeldDefinition ziel)
    {
        if (!IstZiel(ziel)) return false;
        if (quelle == EuerFieldKey.PrivateAssetDepreciation) return ziel.Id == "E26_061_183";
        if (quelle == EuerFieldKey.PrivateVehicleUseExpense) return ziel.Id == "E26_072_147";
        if (quelle == EuerFieldKey.PrivateAssetUseIncome) return ziel.Id == "E26_021_108";
        if (quelle == EuerFieldKey.PrivateVehicleUseIncome) return ziel.Id == "E26_020_106";
        // Abschreibungen also lists one E26 id. A Depreciation source can land there only if that
        // field also passes the E26 row check in IstZiel.
        if (quelle == EuerFieldKey.Depreciation) return Abschreibungen.Contains(ziel.Id);
        if (quelle == EuerFieldKey.AssetDisposalBookValue) return BuchwertAbgaenge.Contains(ziel.Id);
        if (quelle == EuerFieldKey.AssetAcquisition) return Anschaffungen.Contains(ziel.Id);
        if (quelle == EuerFieldKey.NeutralTransfer) return false;
        return ziel.Formular == "E26";
    }
    /// <summary>
    /// The pattern `&lt; 24 or 108` applies to Zeile, so the amount keeps its sign for E26 rows
    /// below 24 and for row 108, and is negated otherwise, including every AV26 target. Example:
    /// 250 to E26 row 15 stays 250, 250 to E26 row 40 becomes -250, and -80 to an AV26 field
    /// becomes 80.
    /// </summary>
    internal static decimal InFormularrichtung(decimal kassenbetrag, EuerFormularFeldDefinition ziel) =>
        ziel.Formular == "E26" && ziel.Zeile is < 24 or 108 ? kassenbetrag : -kassenbetrag;
}

public sealed class EuerFormularStand
{
    /// <summary>
    /// A new state starts at schema version 1 for year 2026. ErstelltAm takes the UTC time of
    /// construction, which deserialization overwrites when the value is present.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public int Jahr { get; set; } = 2026;
    public DateTime Von { get; set; }
    public DateTime Bis { get; set; }
    public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;
    public EuerFormularKopf Kopf { get; set; } = new();
    /// <summary>
    /// Both System.Text.Json and Newtonsoft omit Aveuer and Sz when they are null, so a state
    /// without these working states serializes without the keys.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public AveuerArbeitsstand2026? Aveuer { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public SzArbeitsstand2026? Sz { get; set; }
    public List<EuerFormularFeld> Felder { get; set; } = [];
    public List<EuerFormularQuellposition> Quellpositionen { get; set; } = [];
    public List<EuerAbzugsfall> Abzugsfaelle { get; set; } = [];
    public List<EuerFormularHinweis> Hinweise { get; set; } = [];
    public string QuellberichtJson { get; set; } = "";
    public bool AngabenGeprueft { get; set; }
    public bool QuelleVollstaendig { get; set; }
    public string QuellberichtHash { get; set; } = "";
    public string QuellpositionenHash { get; set; } = "";
    public bool AnlageAvVollstaendig { get; set; }
    /// <summary>
    /// The AV annex defaults to being attached and the Sz annex to not being attached.
    /// </summary>
    public bool AnlageAvBeifuegen { get; set; } = true;
    public bool AnlageSzVollstaendig { get; set; }
    public bool AnlageSzBeifuegen { get; set; }
    public bool ElektroOderHybridKfz { get; set; }
    public decimal? Gewinn { get; set; }
    public string Pruefvermerk { get; set; } = "";
}

public sealed class EuerFormularKopf
{
    public string Name { get; set; } = "";
    public string Vorname { get; set; } = "";
    public string Steuernummer { get; set; } = "";
    public string WirtschaftsId { get; set; } = "";
    public string Betriebsart { get; set; } = "";
    public string Rechtsform { get; set; } = "";
    /// <summary>
    /// These nullable ints are null until a value is set, which keeps "not answered" apart from any
    /// chosen number.
    /// </summary>
    public int? Einkunftsart { get; set; }
    public int? Betriebsinhaber { get; set; }
    public int? BetriebBeendet { get; set; }
    public int? GrundstueckeEntnommen { get; set; }
    public bool Koerperschaft { get; set; }
}

/// <summary>
/// Only Id, Manuell, Betrag and Begruendung are persisted. IstBerechnet and Definition are ignored
/// by both serializers and are looked up in the catalog again on every access, so an Id that is not
/// in the catalog makes both throw ArgumentException.
/// </summary>
public sealed class EuerFormularFeld
{
    public string Id { get; set; } = "";
    public decimal? Manuell { get; set; }
    public decimal? Betrag { get; set; }
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public bool IstBerechnet => Definition.IstBerechnet;
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public EuerFormularFeldDefinition Definition => EuerFormularKatalog2026.Feld(Id);
    public string Begruendung { get; set; } = "";
}

public sealed class EuerFormularQuellposition
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public decimal Betrag { get; set; }
    /// <summary>Leer, solange die amtliche Zielzuordnung noch nicht vertreten ist.</summary>
    public string? ZielfeldId { get; set; }
    public bool Gesperrt { get; set; }
    public bool Geklaert { get; set; }
    public string FeldOriginal { get; set; } = "";
    public string Befund { get; set; } = "";
    public string Klaerung { get; set; } = "";
    public EuerFieldKey SemantischesFeld { get; set; }
    public bool Gewinnwirksam { get; set; }
    public bool AbzugKannSperreKlaeren { get; set; }
    public bool KeineFormularposition { get; set; }
}

public sealed class EuerFormularHinweis
{
    public string Code { get; set; } = "";
    public string Text { get; set; } = "";
    public string QuellId { get; set; } = "";
    public bool Sperrend { get; set; }
}

public sealed class EuerVerpflegungstag
{
    public DateTime Datum { get; set; }
    public EuerReisetagArt Art { get; set; }
    public bool Fruehstueck { get; set; }
    public bool Mittagessen { get; set; }
    public bool Abendessen { get; set; }
    public bool DreimonatsfristErfuellt { get; set; }
    public decimal EigenanteilMahlzeiten { get; set; }
    public decimal EigenanteilFruehstueck { get; set; }
    public decimal EigenanteilMittagessen { get; set; }
    public decimal EigenanteilAbendessen { get; set; }
}

/// <summary>
/// Id defaults to a new GUID in "N" format, which is 32 hex digits without hyphens, so each new
/// case gets a distinct id. A deserialized id replaces it.
/// </summary>
public sealed class EuerAbzugsfall
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public EuerAbzugsart2026 Art { get; set; }
    public string Bezeichnung { get; set; } = "";
    public EuerVerpflegungsart Verpflegungsart { get; set; }
    public decimal Betrag { get; set; }
    public decimal Vorsteuer { get; set; }
    public bool VoraussetzungenBestaetigt { get; set; }
    public bool NachweiseVorhanden { get; set; }
    public bool VorsteuerAbziehbar { get; set; }
    public bool JahresdatenVollstaendig { get; set; }
    public string Begruendung { get; set; } = "";

    /// <summary>
    /// A fixed text is chosen from Art and is never stored, because both serializers ignore it. The
    /// discard arm supplies the text for any Art value not listed.
    /// </summary>
    [JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public string VoraussetzungenText => Art switch
    {
        EuerAbzugsart2026.Bewirtung => "Geschäftlicher Anlass, angemessene Aufwendungen und ordnungsgemäßer Bewirtungsbeleg mit Ort, Tag, Teilnehmern, Anlass und Betrag; Vorsteuerberechtigung getrennt geprüft.",
        EuerAbzugsart2026.Geschenk => "Empfänger ist kein Arbeitnehmer; sämtliche Geschenke desselben Empfängers im Wirtschaftsjahr vollständig erfasst; Anschaffungskosten netto bei Vorsteuerrecht, sonst brutto; zugehörige Vorsteuerquellen vollständig ausgewählt.",
        EuerAbzugsart2026.Verpflegung => "Inländische Geschäftsreise des Unternehmers; je Tag 24 Stunden, mehr als acht Stunden ohne Übernachtung oder An-/Abreise mit auswärtiger Übernachtung zutreffend; Dreimonatsfrist je Tag geprüft. Arbeitnehmer-Erstattungen hier nicht berechnen.",
        EuerAbzugsart2026.Tagespauschale => "Tätigkeit überwiegend in der Wohnung und erste Tätigkeitsstätte nicht besucht, oder dauerhaft kein anderer Arbeitsplatz verfügbar und zu Hause gearbeitet. Keine Unterkunftskosten doppelter Haushaltsführung und kein Arbeitszimmerabzug für dieselben Tage; gesamte berufliche Tagespauschale im Jahr erfasst.",
        EuerAbzugsart2026.ArbeitszimmerTatsaechlich => "Häusliches Arbeitszimmer ist qualitativer Mittelpunkt der gesamten betrieblichen und beruflichen Tätigkeit; tatsächlich abziehbarer Kostenanteil einschließlich AfA und Zinsen nachgewiesen; kein gleichzeitiger Tagespauschalenabzug.",
        EuerAbzugsart2026.ArbeitszimmerJahrespauschale => "Häusliches Arbeitszimmer ist qualitativer Tätigkeitsmittelpunkt; volle Monate ohne Mittelpunkt vollständig angegeben; Jahrespauschale für die gesamte Tätigkeit nur einmal; kein gleichzeitiger Tagespauschalenabzug.",
        EuerAbzugsart2026.PrivatPkwPauschale => "Nicht zum Betriebsvermögen gehörender Pkw; ausschließlich belegte betriebliche Reisekilometer ohne Arbeitswege und Familienheimfahrten; keine parallelen tatsächlichen Fahrtkosten für dieselben Fahrten.",
        EuerAbzugsart2026.PrivatPkwTatsaechlich => "Nicht zum Betriebsvermögen gehörendes Fahrzeug; betrieblicher Anteil der tatsächlichen Kosten nachgewiesen, ohne Arbeitswege; keine parallele Kilometerpauschale.",
        EuerAbzugsart2026.Entfernungspauschale => "Erste Betriebsstätte und einfache Entfernung bestätigt; Fahrttage vollständig und eindeutig, keine Flugstrecken; eigenes oder zur Nutzung überlassenes Kfz ausdrücklich angegeben; jährlicher ÖPNV-Kostenvergleich vollständig, keine doppelt erfassten Teilstrecken.",
        _ => "Nichtabziehbarkeit dieses Aufwands und unabhängige Vorsteuerbehandlung anhand des konkreten Sachverhalts geprüft."
    };
    public List<string> QuellIds { get; set; } = [];
    public List<string> VorsteuerQuellIds { get; set; } = [];
    /// <summary>Geschenkempfänger.</summary>
    public string EmpfaengerId { get; set; } = "";
    public List<DateTime> Tage { get; set; } = [];
    public List<EuerVerpflegungstag> Verpflegungstage { get; set; } = [];
    public DateTime? Datum { get; set; }
    public int VolleMonateOhneMittelpunkt { get; set; }
    public decimal Kilometer { get; set; }
    public bool EigenesKfz { get; set; }
    public decimal OepnvKosten { get; set; }
    public string Rechenweg { get; set; } = "";
    /// <summary>
    /// Both stay null until a result is set, so null is distinct from a computed zero.
    /// </summary>
    public decimal? Abziehbar { get; set; }
    public decimal? NichtAbziehbar { get; set; }
}
