namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Eine Kontaktperson für einen GPSR-Baustein (Hersteller,
/// Verantwortliche Person).
/// </summary>
public sealed record EbayKontaktWahl
{
    public string? Firma { get; init; }
    public string? Strasse { get; init; }
    public string? Strasse2 { get; init; }
    public string? Plz { get; init; }
    public string? Ort { get; init; }
    /// <summary>Ländercode.</summary>
    public string? Land { get; init; }
    public string? Telefon { get; init; }
    public string? Email { get; init; }
    public string? KontaktUrl { get; init; }
}

/// <summary>
/// Die GPSR-Angaben: *Hersteller* als feste Kontaktperson oder als Name
/// aus dem Stamm, *VerantwortlichePersonen* als feste Kontaktpersonen,
/// *Piktogramme* und *Sicherheitshinweise* als Schlüssel-Listen sowie die
/// *Komponente*.
/// </summary>
public sealed record EbayGpsrWahl
{
    public EbayKontaktWahl? Hersteller { get; init; }
    /// <summary>Name einer Firma aus dem Stamm.</summary>
    public string? HerstellerAusStamm { get; init; }
    public IReadOnlyList<EbayKontaktWahl>? VerantwortlichePersonen { get; init; }
    public IReadOnlyList<string>? PiktogrammIds { get; init; }
    public IReadOnlyList<string>? HinweisIds { get; init; }
    public string? Komponente { get; init; }
}

/// <summary>
/// Die Schlüssel der Vorlagenfelder und der Merkmale.
/// </summary>
public static class EbayVorlagenfeld
{
    public const string Kategorie = "Kategorie";
    public const string Kategorie2 = "Kategorie2";
    public const string ShopKategorie = "ShopKategorie";
    public const string ShopKategorie2 = "ShopKategorie2";
    public const string Untertitel = "Untertitel";
    /// <summary>
    /// "Marke" and "Hersteller" are valid as fixed fields but are rejected as free attributes,
    /// because both also appear among the identifier attributes.
    /// </summary>
    public const string Marke = "Marke";
    public const string Zustand = "Zustand";
    public const string Zustandsbeschreibung = "Zustandsbeschreibung";
    public const string Design = "Design";
    public const string Beschreibungstext = "Beschreibungstext";
    public const string FormatLaufzeit = "FormatLaufzeit";
    public const string Preisvorschlag = "Preisvorschlag";
    public const string NurGewerblicheKaeufer = "NurGewerblicheKaeufer";
    public const string Versandrichtlinie = "Versandrichtlinie";
    public const string Zahlungsrichtlinie = "Zahlungsrichtlinie";
    public const string Rueckgaberichtlinie = "Rueckgaberichtlinie";
    public const string VersandOhneRichtlinie = "VersandOhneRichtlinie";
    public const string RuecknahmeOhneRichtlinie = "RuecknahmeOhneRichtlinie";
    public const string Standort = "Standort";
    public const string Paket = "Paket";
    public const string Hersteller = "Hersteller";
    public const string VerantwortlichePerson = "VerantwortlichePerson";
    public const string Piktogramme = "Piktogramme";
    public const string Sicherheitshinweise = "Sicherheitshinweise";
    public const string Komponente = "Komponente";
    public const string Dokumente = "Dokumente";

    /// <summary>
    /// The prefix is matched ordinally and case-sensitively, so "merkmal:farbe" is not recognised
    /// as an attribute key. Changing this prefix makes keys built with the old one invalid.
    /// </summary>
    public const string MerkmalVorsilbe = "Merkmal:";
    /// <summary>
    /// This limits only the name after the prefix. With the 8-character "Merkmal:" in front, a full
    /// key may be up to 73 characters long.
    /// </summary>
    public const int MerkmalNameHoechst = 65;

    /// <summary>
    /// Die festen Vorlagenfelder.
    /// </summary>
    public static IReadOnlyList<string> Feste { get; } =
    [
        Kategorie, ShopKategorie, Untertitel,
        Kategorie2, ShopKategorie2,
        Marke, Zustand, Zustandsbeschreibung, Design,
        Beschreibungstext,
        FormatLaufzeit, Preisvorschlag, NurGewerblicheKaeufer,
        Versandrichtlinie, Zahlungsrichtlinie, Rueckgaberichtlinie,
        VersandOhneRichtlinie, RuecknahmeOhneRichtlinie,
        Standort, Paket,
        Hersteller, VerantwortlichePerson, Piktogramme, Sicherheitshinweise,
        Komponente, Dokumente,
    ];

    /// <summary>
    /// Die Kennzeichenmerkmale, die nicht als freie Merkmale gelten.
    /// </summary>
    public static IReadOnlyList<string> KennzeichenMerkmale { get; } =
    [
        "Marke", "Brand", "Hersteller", "Herstellernummer", "MPN",
        "Herstellerteilenummer", "Hersteller-Artikelnummer",
        "Teilenummer", "Artikelnummer", "Modellnummer", "Modell",
        "Seriennummer", "EAN", "EAN-Code", "GTIN", "GTIN-13",
        "UPC", "UPC-Code", "ISBN", "ISBN-10", "ISBN-13",
    ];

    /// <summary>
    /// Must stay below KennzeichenMerkmale. Static initializers run in textual order, so if this
    /// came first the list would still be null and Select would throw. The keys are already
    /// lowercased and stripped, so an ordinal comparer is enough.
    /// </summary>
    private static readonly HashSet<string> KennzeichenSchluessel = new(
        KennzeichenMerkmale.Select(KennzeichenSchluesselVon),
        StringComparer.Ordinal);

    /// <summary>
    /// Der Schlüssel eines Kennzeichens, kleingeschrieben und ohne
    /// Trennzeichen – 'EAN-Code' wird zu 'eancode', 'GTIN-13' zu
    /// 'gtin13'.
    /// </summary>
    private static string KennzeichenSchluesselVon(string name) =>
        new(
            (name ?? "")
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());

    /// <summary>
    /// Der Schlüssel des Merkmals 'name' – 'Merkmal:' und der Name,
    /// getrimmt und kleingeschrieben.
    /// </summary>
    public static string Merkmal(string name) => MerkmalVorsilbe + (name ?? "").Trim().ToLowerInvariant();

    /// <summary>Der Name eines Merkmal-Schlüssels, sonst <c>null</c>.</summary>
    public static string? MerkmalName(string schluessel) =>
        schluessel is not null && schluessel.StartsWith(MerkmalVorsilbe, StringComparison.Ordinal)
            ? schluessel[MerkmalVorsilbe.Length..]
            : null;

    /// <summary>
    /// Ein Merkmal-Schlüssel mit nicht leerem Namen von höchstens
    /// <see cref="MerkmalNameHoechst"/> Zeichen, der kein
    /// Kennzeichenmerkmal ist.
    /// </summary>
    public static bool IstMerkmal(string schluessel)
    {
        // The name is taken raw after the prefix, not trimmed. A hand-built key such as "Merkmal:
        // " fails the whitespace check, and any surrounding spaces count toward the length limit.
        var name = MerkmalName(schluessel);
        return name is not null
            && !string.IsNullOrWhiteSpace(name)
            && name.Length <= MerkmalNameHoechst
            && !IstKennzeichenMerkmal(name);
    }

    /// <summary>
    /// Both sides go through the same normalisation, so "ean code", "EAN_Code" and "EANCode" all
    /// match "EAN-Code". A null name yields false instead of throwing.
    /// </summary>
    public static bool IstKennzeichenMerkmal(string name) =>
        name is not null && KennzeichenSchluessel.Contains(KennzeichenSchluesselVon(name));

    /// <summary>Das Feld ist ein festes Vorlagenfeld oder ein Merkmal.</summary>
    public static bool IstGueltig(string schluessel) =>
        schluessel is not null
        && (Feste.Contains(schluessel, StringComparer.Ordinal) || IstMerkmal(schluessel));
}

/// <summary>
/// Ein Auftrag für eine Vorlage des Stamms.
/// </summary>
public sealed record EbayVorlagenAuftrag
{
    public string? VorlageId { get; init; }
    public string? Suche { get; init; }
}

/// <summary>
/// Der Preisvorschlag mit Prozentgrenzen zum Annehmen und Ablehnen.
/// </summary>
public sealed record EbayPreisvorschlagProzentWahl
{
    public bool? Aktiv { get; init; }
    public decimal? AnnehmenProzent { get; init; }
    public decimal? AblehnenProzent { get; init; }
}
