/*
 * Computes a lowercase hex SHA-256 fingerprint over the tax-relevant fields of a payment
 * transaction, a payment allocation, a fixed asset or a receipt, and returns an empty string for a
 * null record. Each Fuer method turns its columns into "column=value" strings through the shared
 * formatters. Bilde then puts a line for the record kind first, sorts the field strings ordinally,
 * joins everything with newlines and hashes the UTF-8 bytes. The builders spell out the same
 * column names as the Gehashte lists by hand, so a column added to a list must also be added to
 * its builder. Nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Der Fingerabdruck über das veranlagungswirksame Bild eines Vorgangs.
///
/// Je Vorgangsart gibt es einen Listensatz (GehashteSpalten... + AusgenommeneSpalten...): die gelisteten Spalten
/// zählen zum Bild, die ausgenommenen nie. Darüber liegt der Bau des Bilds (FuerZahlungsvorgang, FuerZuordnung,
/// FuerAnlagegut, FuerBeleg). Die Listen sind öffentlich, damit andere Stellen denselben Satz nutzen können.
/// Die gehashten Spalten nie ändern oder umordnen, sonst ändert sich jeder bisherige Fingerabdruck.
/// </summary>
public static class EuerZeilenFingerabdruck
{
    // Die gehashten Spalten des Zahlungsvorgangs.
    public static IReadOnlyList<string> GehashteSpaltenZahlungsvorgang { get; } =
    [
        "id", "firma_id", "betrag", "waehrung", "richtung", "status", "storniert_transaktion_id",
        "datums_guete", "wertstellungsdatum", "buchungsdatum", "quelle", "alt_zahlung_id",
    ];

    // Die ausgenommenen Spalten des Zahlungsvorgangs.
    public static IReadOnlyList<string> AusgenommeneSpaltenZahlungsvorgang { get; } =
    [
        "verwendungszweck", "externe_transaktions_id", "geldkonto_id", "user_id", "erstellt_am",
    ];

    /// <summary>
    /// Hashed columns of an allocation; the PaymentTransactionId property is written under the
    /// column name "zahlungsvorgang_id".
    /// </summary>
    public static IReadOnlyList<string> GehashteSpaltenZuordnung { get; } =
    [
        "id", "firma_id", "zahlungsvorgang_id", "dokument_id", "beleg_id", "betrag", "typ",
    ];

    /// <summary>
    /// Allocations exclude no columns, so this list is empty rather than null.
    /// </summary>
    public static IReadOnlyList<string> AusgenommeneSpaltenZuordnung { get; } = Array.Empty<string>();

    /// <summary>
    /// Includes regel_version, so the same asset under a different rule version gets a different
    /// fingerprint.
    /// </summary>
    public static IReadOnlyList<string> GehashteSpaltenAnlagegut { get; } =
    [
        "id", "firma_id", "anschaffungsdatum", "inbetriebnahme_datum", "anschaffungskosten_netto",
        "nicht_abziehbare_ust", "bemessungsgrundlage", "nutzungsdauer_monate", "methode", "afa_beginn",
        "betrieblicher_anteil", "abgang_datum", "abgang_erloes", "quell_beleg_id", "regel_version",
    ];

    /// <summary>
    /// Descriptive and audit columns; editing a name or description leaves the asset's fingerprint
    /// unchanged.
    /// </summary>
    public static IReadOnlyList<string> AusgenommeneSpaltenAnlagegut { get; } =
        ["bezeichnung", "beschreibung", "kategorie", "erstellt_am", "erstellt_von"];

    /// <summary>
    /// The names keep their mixed casing because they are hashed exactly as written; "IstStorniert"
    /// and "iststorniert" would give different fingerprints.
    /// </summary>
    public static IReadOnlyList<string> GehashteSpaltenBeleg { get; } =
    [
        "id", "firma_id", "belegtyp", "dokumentid", "belegnr", "netto", "ust", "brutto", "IstStorniert",
        "archiviert", "abzugsart", "FaelligAm", "regelmaessig_wiederkehrend", "wirtschaftsgut",
    ];

    /// <summary>
    /// Everything here stays out of the receipt's image: dates other than FaelligAm, payee address,
    /// review and approval data, payment details and import keys.
    /// </summary>
    public static IReadOnlyList<string> AusgenommeneSpaltenBeleg { get; } =
    [
        "rechnungsdatum",
        "zahlungsempfaengerName", "zahlungsempfaengerStrasse", "zahlungsempfaengerPlz", "zahlungsempfaengerOrt", "LandKey",
        "zahlungsdatum", "bezahlt", "erstelltdatum", "steuersatzprozent", "kategorie", "nutzungsdauertMonate", "geldkonto",
        "externeRechnungsNr", "pdf_import_key", "source_sha256", "pdf_business_key", "pdf_batch_lines_committed", "EinkaufBestellungId", "OffenerBetrag",
        "rechnungId", "UserId", "BezahltBetrag", "BelegUrls", "BelegVorhanden", "istInnergemeinschaftlich", "ustIdNummer",
        "lieferlandKey", "lieferdatum", "IstAusfuhrlieferung", "IstZuPruefen", "freigabe_status",
        "geprueft_von", "geprueft_von_name", "geprueft_am", "pruefung_abgeschlossen_am",
        "freigegeben_von", "freigegeben_von_name", "freigegeben_am", "ZahlungsArt", "Iban", "SkontoProzent", "SkontoTage",
        "IstWiederkehrend", "kategorieId", "file_name", "sachkonto", "gegenkonto", "kostenstelle1",
        "RowVer", "RowVerJson", "FaelligkeitAusRechnungsdatum",
    ];

    /// <summary>
    /// Only Text uses this character, for escaping; the image itself separates fields with a
    /// newline.
    /// </summary>
    private const char Feldtrenner = '|';

    // Je Vorgangsart laufen nur die gehashten Spalten in das Bild; sortiert und zusammen mit der Vorgangsart
    // gehasht ergeben sie den Fingerabdruck. Ohne Vorgang ist der Fingerabdruck leer.

    public static string FuerZahlungsvorgang(PaymentTransaction? t)
    {
        // A missing transaction yields an empty string, not the hash of an empty image.
        if (t is null) return string.Empty;
        // Example: a Betrag of 7.50 becomes "betrag=7.5", and a null StorniertTransaktionId
        // becomes "storniert_transaktion_id=" with an empty value.
        return Bilde(EuerFeststellungTraeger.Zahlungsvorgang,
        [
            Feld("id", Ganz(t.Id)),
            Feld("firma_id", Ganz(t.FirmaId)),
            Feld("betrag", Zahl(t.Betrag)),
            Feld("waehrung", Text(t.Waehrung)),
            Feld("richtung", Aufzaehlung((int)t.Richtung)),
            Feld("status", Aufzaehlung((int)t.Status)),
            Feld("storniert_transaktion_id", Ganz(t.StorniertTransaktionId)),
            Feld("datums_guete", Aufzaehlung((int)t.DatumsGuete)),
            Feld("wertstellungsdatum", Datum(t.Wertstellungsdatum)),
            Feld("buchungsdatum", Datum(t.Buchungsdatum)),
            Feld("quelle", Aufzaehlung((int)t.Quelle)),
            Feld("alt_zahlung_id", Ganz(t.AltZahlungId)),
        ]);
    }

    /// <summary>
    /// Fingerprint of one allocation between a payment and a document or receipt.
    /// </summary>
    public static string FuerZuordnung(PaymentAllocation? z)
    {
        // As with the other builders, null gives an empty string.
        if (z is null) return string.Empty;
        return Bilde(EuerFeststellungTraeger.Zuordnung,
        [
            Feld("id", Ganz(z.Id)),
            Feld("firma_id", Ganz(z.FirmaId)),
            Feld("zahlungsvorgang_id", Ganz(z.PaymentTransactionId)),
            Feld("dokument_id", Ganz(z.DokumentId)),
            Feld("beleg_id", Ganz(z.BelegId)),
            Feld("betrag", Zahl(z.Betrag)),
            Feld("typ", Aufzaehlung((int)z.Typ)),
        ]);
    }

    /// <summary>
    /// Fingerprint of one fixed asset; its dates count only by day.
    /// </summary>
    public static string FuerAnlagegut(Anlagegut? g)
    {
        if (g is null) return string.Empty;
        // Amounts go through Zahl, so 1200.00 and 1200 hash the same, while nullable dates and ids
        // become empty values when unset.
        return Bilde(EuerFeststellungTraeger.Anlagegut,
        [
            Feld("id", Ganz(g.Id)),
            Feld("firma_id", Ganz(g.FirmaId)),
            Feld("anschaffungsdatum", Datum(g.Anschaffungsdatum)),
            Feld("inbetriebnahme_datum", Datum(g.InbetriebnahmeDatum)),
            Feld("anschaffungskosten_netto", Zahl(g.AnschaffungskostenNetto)),
            Feld("nicht_abziehbare_ust", Zahl(g.NichtAbziehbareUst)),
            Feld("bemessungsgrundlage", Zahl(g.Bemessungsgrundlage)),
            Feld("nutzungsdauer_monate", Ganz(g.NutzungsdauerMonate)),
            Feld("methode", Aufzaehlung((int)g.Methode)),
            Feld("afa_beginn", Datum(g.AfaBeginn)),
            Feld("betrieblicher_anteil", Zahl(g.BetrieblicherAnteil)),
            Feld("abgang_datum", Datum(g.AbgangDatum)),
            Feld("abgang_erloes", Zahl(g.AbgangErloes)),
            Feld("quell_beleg_id", Ganz(g.QuellBelegId)),
            Feld("regel_version", Text(g.RegelVersion)),
        ]);
    }

    /// <summary>
    /// Fingerprint of one receipt.
    /// </summary>
    public static string FuerBeleg(BelegModel? b)
    {
        if (b is null) return string.Empty;
        // A null Belegtyp gives "belegtyp=", which differs from a type numbered 0 ("belegtyp=0").
        // The nullable flags map true to 1, and both false and null to 0.
        return Bilde(EuerFeststellungTraeger.Beleg,
        [
            Feld("id", Ganz(b.Id)),
            Feld("firma_id", Ganz(b.FirmaId)),
            Feld("belegtyp", b.Belegtyp is null ? string.Empty : Aufzaehlung((int)b.Belegtyp)),
            Feld("dokumentid", Ganz(b.DokumentId)),
            Feld("belegnr", Ganz(b.BelegNr)),
            Feld("netto", Zahl(b.Netto)),
            Feld("ust", Zahl(b.Ust)),
            Feld("brutto", Zahl(b.Brutto)),
            Feld("IstStorniert", Aufzaehlung(b.IstStorniert == true ? 1 : 0)),
            Feld("archiviert", Aufzaehlung(b.Archiviert == true ? 1 : 0)),
            Feld("abzugsart", Aufzaehlung((int)b.Abzugsart)),
            Feld("FaelligAm", Datum(b.FaelligAm)),
            Feld("regelmaessig_wiederkehrend", Aufzaehlung(b.RegelmaessigWiederkehrend == true ? 1 : 0)),
            Feld("wirtschaftsgut", Aufzaehlung(b.Wirtschaftsgut == true ? 1 : 0)),
        ]);
    }

    /// <summary>
    /// The traeger line is added before sorting and so always comes first. Only the field strings
    /// are ordered.
    /// </summary>
    private static string Bilde(EuerFeststellungTraeger traeger, IEnumerable<string> felder)
    {
        // Die Vorgangsart läuft in den Fingerabdruck mit: zwei Vorgangsarten mit gleichen Feldern
        // haben nie denselben Fingerabdruck.
        List<string> ausgewaehlt = new() { "traeger=" + ((int)traeger).ToString() };
        // Ordinal sorting makes the order of the Feld entries irrelevant. Uppercase names sort
        // first, so "FaelligAm" and "IstStorniert" come before "abzugsart".
        ausgewaehlt.AddRange(felder.OrderBy(f => f, StringComparer.Ordinal));

        // Because Text escapes CR and LF, no value can add an extra line to the image.
        string bild = string.Join("\n", ausgewaehlt);
        // The result is always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bild))).ToLowerInvariant();
    }

    // Die Spalte voran: wer Werte zwischen Spalten vertauscht, ändert den Fingerabdruck.
    private static string Feld(string spalte, string wert) => spalte + "=" + wert;

    /// <summary>
    /// Null becomes an empty value, 0 becomes "0", so the two stay distinct.
    /// </summary>
    private static string Ganz(int? wert) => wert?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Enums are hashed by their numeric value: renaming a member keeps fingerprints, renumbering
    /// changes them.
    /// </summary>
    private static string Aufzaehlung(int wert) => wert.ToString(CultureInfo.InvariantCulture);

    // Ohne Exponent und ohne nachlaufende Nullen: "7.50" und "7.5" ergeben dasselbe Bild.
    private static string Zahl(decimal? wert) => wert?.ToString("0.############################", CultureInfo.InvariantCulture) ?? string.Empty;

    // Nur der Tag zählt; die Uhrzeit wird nie gedruckt.
    private static string Datum(DateTime? tag) => tag?.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    // Die Trennzeichen maskiert dieser Text, damit kein Freitext ein Feld auf die nächste Spalte schiebt.
    private static string Text(string? wert) => (wert ?? string.Empty)
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace(Feldtrenner.ToString(), "\\" + Feldtrenner, StringComparison.Ordinal)
        .Replace("=", "\\=", StringComparison.Ordinal)
        .Replace("\r", "\\r", StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal);
}
