/*
 * Shared vocabulary for warnings: a severity enum that System.Text.Json writes as its member name,
 * e.g. "Warnung" rather than 1, stable snake_case code strings, and source strings naming where a
 * warning came from. Because all of these travel as plain names or strings, renaming a
 * HinweisSchwere member or changing a constant's literal changes what is written and matched,
 * while reordering the enum members does not.
 */
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Hinweise;

/// <summary>Rang einer Warnung.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<HinweisSchwere>))]
public enum HinweisSchwere
{
    /// <summary>Reine Mitteilung ohne Risiko.</summary>
    Info = 0,

    /// <summary>Pruefung empfohlen.</summary>
    Warnung = 1,

    /// <summary>Sollte vor dem Abschluss behoben sein.</summary>
    Kritisch = 2,
}

/// <summary>
/// Stabile Warnungscodes fuer den Warenkorb.
/// </summary>
public static class HinweisCodes
{
    /// <summary>
    /// Each code is a lowercase snake_case literal; the constant's C# name can change, but the
    /// string is the key that must stay the same.
    /// </summary>
    public const string PflichtangabeFehlt    = "pflichtangabe_fehlt";
    public const string SummeAbweichend       = "summe_abweichend";
    public const string SteuersatzUnueblich   = "steuersatz_unueblich";
    public const string WaehrungUngeklaert    = "waehrung_ungeklaert";
    public const string ErkennungUnsicher     = "erkennung_unsicher";
    public const string Dublette              = "dublette";

    public const string BetragUngewoehnlich      = "betrag_ungewoehnlich";
    public const string KontierungAbweichend     = "kontierung_abweichend";
    public const string IbanGeaendert            = "iban_geaendert";
    public const string IbanUngueltig            = "iban_ungueltig";
    public const string KontierungOffen          = "kontierung_offen";
    public const string KontenrahmenUngeklaert   = "kontenrahmen_ungeklaert";
    public const string ZahlungWirdErfasst       = "zahlung_wird_erfasst";
    /// <summary>
    /// Pruefung has the same string "pruefung" as HinweisQuellen.Pruefung, so a bare string cannot
    /// tell a code from a source without knowing which field it came from.
    /// </summary>
    public const string Pruefung                 = "pruefung";
    public const string BestandNegativ           = "bestand_negativ";
    public const string ReserviertUeberBestand   = "reserviert_ueber_bestand";
    public const string UnterMeldebestand        = "unter_meldebestand";
    public const string EkPlatzhalter            = "ek_platzhalter";
    public const string VkUnterEk                = "vk_unter_ek";
    public const string OhneVerkaufspreis        = "ohne_verkaufspreis";
    /// <summary>
    /// KundeDublette and EingangDublette are codes separate from the general Dublette, so an exact
    /// check for "dublette" matches neither of them.
    /// </summary>
    public const string KundeDublette            = "kunde_dublette";
    public const string AnschriftUnvollstaendig  = "anschrift_unvollstaendig";
    public const string BelegSummeAbweichend     = "beleg_summe_abweichend";
    public const string RechnungOhnePositionen   = "rechnung_ohne_positionen";
    public const string EingangDublette          = "eingang_dublette";
}

/// <summary>
/// Herkunft einer Warnung.
/// </summary>
public static class HinweisQuellen
{
    public const string Pruefung = "pruefung";

    public const string Erkennung = "erkennung";

    public const string Historie = "historie";

    public const string Omni = "omni";

    public const string Analyse = "analyse";
}
