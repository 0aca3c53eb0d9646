/*
 * Computes a lowercase hex SHA-256 fingerprint over the tax-relevant columns of payment
 * transactions, allocations, fixed assets and receipts. Each public Fuer method returns an empty
 * string for null. Otherwise it turns each column into a "spalte=wert" string through Feld and a
 * formatting helper, then hands the list and a carrier value to Bilde, which puts the carrier line
 * first, sorts the rest ordinally, joins, hashes and hex-encodes. The public column lists at the
 * end only document which columns are hashed or excluded. The fingerprint methods never read them,
 * so they must be kept in step with the Feld calls by hand.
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
/// Fingerabdruck der steuerlichen Quellsätze.
///
/// Der Fingerabdruck umfasst die <b>steuerlich steuernden</b> Spalten einer Tabelle. Optionale
/// Spalten gehen nur ein, wenn sie belegt sind.
///
/// Der Wert ist der hex-codierte SHA-256 der kanonischen Zeichenkettenrepräsentation (Datum ISO ohne
/// Uhrzeit, Dezimal invariant, Enum-Zahlen, Null als leerer Feldwert). Die Felder werden ordinal
/// nach "spalte=wert" sortiert; der Träger steht vorn.
/// </summary>
public static class EuerZeilenFingerabdruck
{
    /// <summary>
    /// Escaped inside text values by Text. The canonical form itself joins fields with '\n', not
    /// with this character.
    /// </summary>
    private const char Feldtrenner = '|';

    /// <summary>
    /// Always hashes all twelve columns. Unset nullable ids and dates become empty values, so
    /// "storniert_transaktion_id=" still enters the hash and differs from any real id.
    /// </summary>
    public static string FuerZahlungsvorgang(BribeRio.SharedModels.Buchhaltung.PaymentTransaction? t)
    {
        if (t is null)
        {
            // The empty string can never equal a 64-character hex hash, so a missing record never
            // matches a present one.
            return string.Empty;
        }

        // The order of this array does not matter, because Bilde sorts the fields before hashing.
        return Bilde(EuerFeststellungTraeger.Zahlungsvorgang, new[]
        {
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
            Feld("alt_zahlung_id", Ganz(t.AltZahlungId))
        });
    }

    /// <summary>
    /// All seven allocation columns are always hashed. Null ids become empty values.
    /// </summary>
    public static string FuerZuordnung(BribeRio.SharedModels.Buchhaltung.PaymentAllocation? z)
    {
        if (z is null)
        {
            return string.Empty;
        }

        return Bilde(EuerFeststellungTraeger.Zuordnung, new[]
        {
            Feld("id", Ganz(z.Id)),
            Feld("firma_id", Ganz(z.FirmaId)),
            Feld("zahlungsvorgang_id", Ganz(z.PaymentTransactionId)),
            Feld("dokument_id", Ganz(z.DokumentId)),
            Feld("beleg_id", Ganz(z.BelegId)),
            Feld("betrag", Zahl(z.Betrag)),
            Feld("typ", Aufzaehlung((int)z.Typ))
        });
    }

    /// <summary>
    /// Fifteen columns are always hashed; four more are appended only when set. An asset with all
    /// four unset therefore hashes as if those columns did not exist. Setting any one of them
    /// changes the fingerprint.
    /// </summary>
    public static string FuerAnlagegut(Anlagegut? g)
    {
        if (g is null)
        {
            return string.Empty;
        }

        var felder = new List<string>
        {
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
            Feld("regel_version", Text(g.RegelVersion))
        };
        // The JSON is hashed as text, only escaped and not normalised. A different key order or
        // whitespace in otherwise equal JSON therefore gives a different fingerprint.
        if (g.AnlageSteuerdatenJson is not null)
        {
            felder.Add(Feld("anlage_steuerdaten_json", Text(g.AnlageSteuerdatenJson)));
        }

        if (g.AfaSatz.HasValue)
        {
            felder.Add(Feld("afa_satz", Zahl(g.AfaSatz)));
        }

        if (g.WechselLinearAb.HasValue)
        {
            felder.Add(Feld("wechsel_linear_ab", Ganz(g.WechselLinearAb)));
        }

        if (g.AbgangArt.HasValue)
        {
            // The enum enters as its integer value. Renaming a member keeps the hash, but
            // renumbering it changes every affected fingerprint.
            felder.Add(Feld("abgang_art", Aufzaehlung((int)g.AbgangArt.Value)));
        }

        return Bilde(EuerFeststellungTraeger.Anlagegut, felder);
    }

    /// <summary>
    /// Booleans enter as 0 or 1. Because the sort is ordinal, the capitalised names "FaelligAm" and
    /// "IstStorniert" sort before all lowercase names such as "archiviert" ('F' is 70 and 'I' is
    /// 73, both below 'a' at 97).
    /// </summary>
    public static string FuerBeleg(BelegModel? b)
    {
        if (b is null)
        {
            return string.Empty;
        }

        var felder = new List<string>
        {
            Feld("id", Ganz(b.Id)),
            Feld("firma_id", Ganz(b.FirmaId)),
            Feld("belegtyp", b.Belegtyp.HasValue ? Aufzaehlung((int)b.Belegtyp.Value) : string.Empty),
            Feld("dokumentid", Ganz(b.DokumentId)),
            Feld("belegnr", Ganz(b.BelegNr)),
            Feld("netto", Zahl(b.Netto)),
            Feld("ust", Zahl(b.Ust)),
            Feld("brutto", Zahl(b.Brutto)),
            Feld("IstStorniert", Aufzaehlung(b.IstStorniert ? 1 : 0)),
            Feld("archiviert", Aufzaehlung(b.Archiviert ? 1 : 0)),
            Feld("abzugsart", Aufzaehlung((int)b.Abzugsart)),
            Feld("FaelligAm", Datum(b.FaelligAm)),
            Feld("regelmaessig_wiederkehrend", Aufzaehlung(b.RegelmaessigWiederkehrend ? 1 : 0)),
            Feld("wirtschaftsgut", Aufzaehlung(b.Wirtschaftsgut ? 1 : 0))
        };
        // The optional receipt columns below follow the same rule as for assets: they enter only
        // when set, so an unset value and a never-existing column hash alike.
        if (b.EuerWirtschaftlichesJahr.HasValue)
        {
            felder.Add(Feld("euer_wirtschaftliches_jahr", Ganz(b.EuerWirtschaftlichesJahr)));
        }

        if (b.EuerGesetzlicheFaelligkeit.HasValue)
        {
            felder.Add(Feld("euer_gesetzliche_faelligkeit", Datum(b.EuerGesetzlicheFaelligkeit)));
        }

        if (b.BetrieblicherAnteilProzent.HasValue)
        {
            felder.Add(Feld("betrieblicher_anteil_prozent", Zahl(b.BetrieblicherAnteilProzent)));
        }

        if (b.VorsteuerAbzugBetrieblichProzent.HasValue)
        {
            felder.Add(Feld("vorsteuer_abzug_betrieblich_prozent", Zahl(b.VorsteuerAbzugBetrieblichProzent)));
        }

        if (b.SteuerlicheAngabenNachweis is not null)
        {
            felder.Add(Feld("steuerliche_angaben_nachweis", Text(b.SteuerlicheAngabenNachweis)));
        }

        if (b.VorsteuerIstSonstigeLeistung.HasValue)
        {
            felder.Add(Feld("vorsteuer_ist_sonstige_leistung", Aufzaehlung(b.VorsteuerIstSonstigeLeistung.Value ? 1 : 0)));
        }

        if (b.AnlageSteuerdatenJson is not null)
        {
            felder.Add(Feld("anlage_steuerdaten_json", Text(b.AnlageSteuerdatenJson)));
        }

        return Bilde(EuerFeststellungTraeger.Beleg, felder);
    }

    /// <summary>
    /// The carrier line is added before the sorted fields and is never sorted itself, so it always
    /// comes first. It keeps two different record kinds with identical field lines from producing
    /// the same hash.
    /// </summary>
    private static string Bilde(EuerFeststellungTraeger traeger, IEnumerable<string> felder)
    {
        var zeilen = new List<string> { "traeger=" + ((int)traeger).ToString() };
        zeilen.AddRange(felder.OrderBy(static f => f, StringComparer.Ordinal));
        // Text escapes '\n', and numbers and dates contain none, so every field stays on exactly
        // one line of the canonical string.
        var kanonisch = string.Join('\n', zeilen);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(kanonisch));
        // Convert.ToHexString yields uppercase. Lowering gives the 64-character lowercase form
        // that callers compare.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string Feld(string spalte, string wert)
    {
        return spalte + "=" + wert;
    }

    /// <summary>
    /// Invariant culture keeps the digits and minus sign the same on every machine. For example, 42
    /// gives "42" and null gives "".
    /// </summary>
    private static string Ganz(int? wert)
    {
        return wert.HasValue
            ? wert.Value.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
    }

    private static string Aufzaehlung(int wert)
    {
        return wert.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The pattern allows up to 28 optional decimals and drops trailing zeros. So 12.50m and 12.5m
    /// both give "12.5", and 100.00m gives "100". A change of decimal scale alone does not change
    /// the fingerprint.
    /// </summary>
    private static string Zahl(decimal? wert)
    {
        return wert.HasValue
            ? wert.Value.ToString("0.############################", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Only the calendar day counts, because .Date drops the time. Two timestamps on the same day
    /// give the same "yyyy-MM-dd" text. DateTimeKind is not considered.
    /// </summary>
    private static string Datum(DateTime? tag)
    {
        return tag.HasValue
            ? tag.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Null and "" both give "". Backslash is escaped first; otherwise the backslashes added by the
    /// later replacements would be doubled. For example, "a=b" becomes "a\=b", and a line break
    /// becomes the two characters '\' and 'n'.
    /// </summary>
    private static string Text(string? wert)
    {
        return (wert ?? string.Empty)
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace(Feldtrenner.ToString(), "\\" + Feldtrenner, StringComparison.Ordinal)
            .Replace("=", "\\=", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);
    }

    /// <summary>Die Spalten, deren Belegung in den Fingerabdruck eingeht.</summary>
    public static IReadOnlyList<string> GehashteSpaltenZahlungsvorgang { get; } = new[]
    {
        "id",
        "firma_id",
        "betrag",
        "waehrung",
        "richtung",
        "status",
        "storniert_transaktion_id",
        "datums_guete",
        "wertstellungsdatum",
        "buchungsdatum",
        "quelle",
        "alt_zahlung_id"
    };

    /// <summary>
    /// Die Spalten, die nie einfließen — bewusst dokumentiert, damit niemand sie unbemerkt
    /// hineinzieht.
    /// </summary>
    public static IReadOnlyList<string> AusgenommeneSpaltenZahlungsvorgang { get; } = new[]
    {
        "verwendungszweck",
        "externe_transaktions_id",
        "geldkonto_id",
        "user_id",
        "erstellt_am"
    };

    /// <summary>
    /// Must match the column names used in FuerZuordnung. Editing this list does not change any
    /// fingerprint.
    /// </summary>
    public static IReadOnlyList<string> GehashteSpaltenZuordnung { get; } = new[]
    {
        "id",
        "firma_id",
        "zahlungsvorgang_id",
        "dokument_id",
        "beleg_id",
        "betrag",
        "typ"
    };

    /// <summary>
    /// No allocation columns are listed as excluded.
    /// </summary>
    public static IReadOnlyList<string> AusgenommeneSpaltenZuordnung { get; } = Array.Empty<string>();

    /// <summary>
    /// Also lists the four optional columns, although FuerAnlagegut hashes them only when set.
    /// </summary>
    public static IReadOnlyList<string> GehashteSpaltenAnlagegut { get; } = new[]
    {
        "id",
        "firma_id",
        "anschaffungsdatum",
        "inbetriebnahme_datum",
        "anschaffungskosten_netto",
        "nicht_abziehbare_ust",
        "bemessungsgrundlage",
        "nutzungsdauer_monate",
        "methode",
        "afa_beginn",
        "betrieblicher_anteil",
        "abgang_datum",
        "abgang_erloes",
        "quell_beleg_id",
        "regel_version",
        "anlage_steuerdaten_json",
        "afa_satz",
        "wechsel_linear_ab",
        "abgang_art"
    };

    /// <summary>
    /// Purely informational. Adding a column to FuerAnlagegut requires removing it here by hand.
    /// </summary>
    public static IReadOnlyList<string> AusgenommeneSpaltenAnlagegut { get; } = new[]
    {
        "bezeichnung",
        "beschreibung",
        "kategorie",
        "erstellt_am",
        "erstellt_von",
        "inventarnummer",
        "standort"
    };

    /// <summary>
    /// Includes the seven optional receipt columns that FuerBeleg appends only when set.
    /// </summary>
    public static IReadOnlyList<string> GehashteSpaltenBeleg { get; } = new[]
    {
        "id",
        "firma_id",
        "belegtyp",
        "dokumentid",
        "belegnr",
        "netto",
        "ust",
        "brutto",
        "IstStorniert",
        "archiviert",
        "abzugsart",
        "FaelligAm",
        "regelmaessig_wiederkehrend",
        "wirtschaftsgut",
        "euer_wirtschaftliches_jahr",
        "euer_gesetzliche_faelligkeit",
        "betrieblicher_anteil_prozent",
        "vorsteuer_abzug_betrieblich_prozent",
        "steuerliche_angaben_nachweis",
        "vorsteuer_ist_sonstige_leistung",
        "anlage_steuerdaten_json"
    };

    /// <summary>
    /// Die Spalten des Belegs, die nicht in den Fingerabdruck eingehen; eine Änderung an ihnen
    /// ändert den Fingerabdruck nicht.
    /// </summary>
    public static IReadOnlyList<string> AusgenommeneSpaltenBeleg { get; } = new[]
    {
        "rechnungsdatum",
        "zahlungsempfaengerName",
        "zahlungsempfaengerStrasse",
        "zahlungsempfaengerPlz",
        "zahlungsempfaengerOrt",
        "LandKey",
        "zahlungsdatum",
        "bezahlt",
        "erstelltdatum",
        "steuersatzprozent",
        "kategorie",
        "nutzungsdauertMonate",
        "geldkonto",
        "externeRechnungsNr",
        "pdf_import_key",
        "source_sha256",
        "pdf_business_key",
        "pdf_batch_lines_committed",
        "EinkaufBestellungId",
        "OffenerBetrag",
        "rechnungId",
        "UserId",
        "BezahltBetrag",
        "BelegUrls",
        "BelegVorhanden",
        "istInnergemeinschaftlich",
        "ustIdNummer",
        "lieferlandKey",
        "lieferdatum",
        "IstAusfuhrlieferung",
        "IstZuPruefen",
        "pruefung_abgeschlossen_am",
        "ZahlungsArt",
        "Iban",
        "SkontoProzent",
        "SkontoTage",
        "IstWiederkehrend",
        "kategorieId",
        "file_name",
        "sachkonto",
        "gegenkonto",
        "kostenstelle1",
        "RowVer",
        "RowVerJson",
        "FaelligkeitAusRechnungsdatum",
        "kontierung_quelle",
        "kontierung_bestaetigt_von",
        "kontierung_bestaetigt_am"
    };
}
