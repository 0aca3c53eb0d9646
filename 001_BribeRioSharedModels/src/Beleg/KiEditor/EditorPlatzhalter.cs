using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Steuerung;

namespace BribeRio.SharedModels.Beleg.KiEditor;

/// <summary>
/// Erkennt die Platzhalter aus dem Kundendatenschutz.
/// </summary>
public static class EditorPlatzhalter
{
    // Klammerform aus der Rechnungsausgabe: [Name], [E-Mail Kunde], ...
    private static readonly Regex Klammer = new(
        @"\[(?:Name|E-Mail|Telefon|Anschrift|Bankverbindung|Steuernummer|Website|PLZ|Ort|Anrede|Geburtsdatum)(?:\s[^\]\r\n]{0,40})?\]",
        RegexOptions.CultureInvariant);

    // Kundenkennung als ganzer Wert bzw. als eigenes Wort im Text.
    private static readonly Regex Kunde = new(@"^\s*K-\d{1,9}\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookarounds keep AK-17, K-17-B and K-17a from matching.
    /// </summary>
    private static readonly Regex KundeImText = new(@"(?<![\p{L}\p{N}-])K-\d{1,9}(?![\p{L}\p{N}-])", RegexOptions.CultureInvariant);

    // "Herrn K-17" ohne Punkt entsteht, wenn die Anrede die anonymisierte Form übernimmt.
    private static readonly Regex AnredeMitKunde = new(
        @"(?<![\p{L}\p{N}])(?:Herrn|Herr|Frau|Hr\.|Fr\.|Familie)\s+(?:(?:Dr\.|Prof\.)\s*)*K-\d{1,9}(?![\p{L}\p{N}-])",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Ob ein Text Platzhalter des Kundendatenschutzes enthält.
    /// </summary>
    /// <param name="text">Der zu prüfende Text.</param>
    /// <param name="kundenkennungPruefen">
    /// Ob <c>K-17</c> zählt. Artikelnummern und Einheiten dürfen so heißen, Kundenangaben nicht.
    /// </param>
    public static bool EnthaeltPlatzhalter(string? text, bool kundenkennungPruefen = true, bool schutzAktiv = false)
    {
        // Null and empty text never count.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // && binds tighter than ||. The bracket and salutation forms are checked even when
        // kundenkennungPruefen is false, so "Herr K-17" fails in artikelNr too. A K-code inside
        // longer text counts only when schutzAktiv is set. "[E-Mail Kunde]" matches Klammer,
        // "[Namen]" does not.
        return Klammer.IsMatch(text)
            || AnredeMitKunde.IsMatch(text)
            || kundenkennungPruefen && (Kunde.IsMatch(text) || schutzAktiv && KundeImText.IsMatch(text));
    }

    /// <summary>
    /// Ob <c>K-17</c> in einem Feld geduldet wird.
    /// </summary>
    /// <param name="feld">Der Name des Feldes.</param>
    public static bool KundenkennungErlaubt(string feld)
        => feld is "artikelNr" or "einheit";

    /// <summary>
    /// Die Textfelder einer Operation mit Feldname und Wert.
    /// </summary>
    public static IEnumerable<(string Feld, string? Wert)> Texte(EditorOperation op)
    {
        // The yield order decides which field name is reported when several fields hold a
        // placeholder.
        yield return ("bezeichnung", op.Bezeichnung);
        yield return ("beschreibung", op.Beschreibung);
        yield return ("einheit", op.Einheit);
        yield return ("artikelNr", op.ArtikelNr);
        yield return ("hersteller", op.Hersteller);
        yield return ("zustand", op.Zustand);
        yield return ("seriennummer", op.Seriennummer);

        // Only a string wert is checked, so numbers never count as placeholders.
        if (op.Wert is { } wert && wert.ValueKind == JsonValueKind.String)
        {
            yield return ("wert", wert.GetString());
        }
    }

    /// <summary>
    /// Das erste Textfeld einer Operation mit einem Platzhalter.
    /// </summary>
    /// <returns>Der Feldname, oder <c>null</c>.</returns>
    public static string? ErstesFeldMitPlatzhalter(EditorOperation op, bool schutzAktiv = false)
        => Texte(op).FirstOrDefault(t => EnthaeltPlatzhalter(t.Wert, !KundenkennungErlaubt(t.Feld), schutzAktiv)).Feld;

    /// <summary>
    /// Die Textfelder eines Kundenvorschlags mit Feldname und Wert.
    /// </summary>
    public static IEnumerable<(string Feld, string? Wert)> Texte(KundeVorschlagDaten d)
    {
        // Every field here is checked for K-codes, including ones that are exempt in operations.
        yield return ("firmenname", d.Firmenname);
        yield return ("firmaNameZusatz", d.FirmaNameZusatz);
        yield return ("anrede", d.Anrede);
        yield return ("titel", d.Titel);
        yield return ("vorname", d.Vorname);
        yield return ("nachname", d.Nachname);
        yield return ("strasse", d.Strasse);
        yield return ("plz", d.Plz);
        yield return ("ort", d.Ort);
        yield return ("land", d.Land);
        yield return ("bundesland", d.Bundesland);
        yield return ("ustIdNr", d.UstIdNr);
        yield return ("steuernummer", d.Steuernummer);
        yield return ("email", d.Email);
        yield return ("emailRechnung", d.EmailRechnung);
        yield return ("telefon", d.Telefon);
        yield return ("telefon2", d.Telefon2);
        yield return ("fax", d.Fax);
        yield return ("website", d.Website);
        yield return ("sprache", d.Sprache);
        yield return ("waehrung", d.Waehrung);
        yield return ("zahlungsbedingung", d.Zahlungsbedingung);
        yield return ("kundengruppe", d.Kundengruppe);
        yield return ("leitwegId", d.LeitwegId);
        yield return ("eRechnungEmail", d.ERechnungEmail);
        yield return ("registergericht", d.Registergericht);
        yield return ("registernummer", d.Registernummer);
        yield return ("notiz", d.Notiz);

        // Ansprechpartner must not be null. Each contact adds six entries under a shared prefix,
        // so the reported name does not say which contact it was.
        foreach (var ap in d.Ansprechpartner)
        {
            yield return ("ansprechpartner.anrede", ap.Anrede);
            yield return ("ansprechpartner.vorname", ap.Vorname);
            yield return ("ansprechpartner.nachname", ap.Nachname);
            yield return ("ansprechpartner.position", ap.Position);
            yield return ("ansprechpartner.email", ap.Email);
            yield return ("ansprechpartner.telefon", ap.Telefon);
        }
    }

    /// <summary>
    /// Das erste Textfeld eines Kundenvorschlags mit einem Platzhalter.
    /// </summary>
    public static string? ErstesFeldMitPlatzhalter(KundeVorschlagDaten d, bool schutzAktiv = false)
        => Texte(d).FirstOrDefault(t => EnthaeltPlatzhalter(t.Wert, true, schutzAktiv)).Feld;
}
