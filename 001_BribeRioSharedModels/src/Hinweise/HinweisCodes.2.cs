namespace BribeRio.SharedModels.Hinweise;

/// <summary>
/// Stabile Hinweiscodes. Die Anzeigetexte liegen nicht hier in der KernApp,
/// sondern in `StandardHinweisDeutsch`: eine Tabelle je Anzeigesprache.
///
/// Diese Datei entspricht dem Archiv-Muster `Standard_Hinweise_Text`, in dem
/// Code und Text in getrennten Feldern stehen. Spätere Lokalisierungen
/// brauchen einen neuen Textsatz, aber keine Änderung jedes einzelnen Aufrufs.
/// Tn151: Der DATEV-Gegenkontonachweis nutzt Code und Anzeigetexte gemeinsam.
/// </summary>
public static class HinweisCodes
{
    /// <summary>
    /// These strings are the stable keys that display texts are looked up by. Changing a value
    /// breaks the lookup and makes stored codes unreadable. Add new codes instead of renaming
    /// existing ones.
    /// </summary>
    public const string PflichtangabeFehlt = "pflichtangabe_fehlt";
    public const string SummeAbweichend = "summe_abweichend";
    public const string SteuersatzUnueblich = "steuersatz_unueblich";
    public const string WaehrungUngeklaert = "waehrung_ungeklaert";
    public const string ErkennungUnsicher = "erkennung_unsicher";
    /// <summary>
    /// "dublette", "kunde_dublette" and "eingang_dublette" are three distinct codes. A match must
    /// compare the whole string, not test for a prefix or substring.
    /// </summary>
    public const string Dublette = "dublette";
    public const string BetragUngewoehnlich = "betrag_ungewoehnlich";
    public const string KontierungAbweichend = "kontierung_abweichend";
    public const string IbanGeaendert = "iban_geaendert";
    public const string IbanUngueltig = "iban_ungueltig";
    public const string KontierungOffen = "kontierung_offen";
    public const string KontenrahmenUngeklaert = "kontenrahmen_ungeklaert";
    public const string ZahlungWirdErfasst = "zahlung_wird_erfasst";
    /// <summary>
    /// "pruefung" is also the value of HinweisQuellen.Pruefung. Code and source are separate
    /// fields, so compare them only within their own field.
    /// </summary>
    public const string Pruefung = "pruefung";

    // Tn134: Lagerplatzhinweise. Sie orientieren die Pflege und blockieren nichts.
    public const string BestandNegativ = "bestand_negativ";
    /// <summary>
    /// This group of codes marks storage-location hints that block nothing.
    /// </summary>
    public const string ReserviertUeberBestand = "reserviert_ueber_bestand";
    public const string UnterMeldebestand = "unter_meldebestand";
    public const string EkPlatzhalter = "ek_platzhalter";
    public const string VkUnterEk = "vk_unter_ek";
    public const string OhneVerkaufspreis = "ohne_verkaufspreis";
    public const string KundeDublette = "kunde_dublette";
    public const string AnschriftUnvollstaendig = "anschrift_unvollstaendig";
    /// <summary>
    /// The prefix "beleg_" keeps this code apart from "summe_abweichend".
    /// </summary>
    public const string BelegSummeAbweichend = "beleg_summe_abweichend";
    public const string RechnungOhnePositionen = "rechnung_ohne_positionen";
    public const string EingangDublette = "eingang_dublette";
}
