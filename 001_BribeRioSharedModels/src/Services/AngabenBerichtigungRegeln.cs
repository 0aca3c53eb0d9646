/*
 * Static rules for correcting invoice details, with no shared state. Pruefe checks a list of
 * BerichtigteAngabe entries before a document is produced. AltWertAusDokument reads a field's
 * current value from a Dokument, and LeistungszeitraumAus parses a typed date or date range.
 * Belegzeilen and Schlusstextblock turn the same entries into document lines and closing-text
 * lines, both labelled through FeldAnzeige. Throughout, a null list counts as empty and null
 * entries are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// <para>
/// Geschäftsregeln der Angaben‑Berichtigung: Pflichtprüfung, Alt‑Werte aus dem Dokument,
/// Leistungszeitraum, Belegzeilen und Schlusstext‑Vorbelegung.
/// </para>
/// </summary>
public static class AngabenBerichtigungRegeln
{
    /// <summary>
    /// Used to render old service dates and also accepted as the first input format in
    /// LeistungszeitraumAus.
    /// </summary>
    private const string DatumsFormat = "dd.MM.yyyy";

    /// <summary>Überschrift des eingeschobenen Berichtigungsblocks im Beleg‑Schlusstext.</summary>
    public const string SchlusstextUeberschrift = "Berichtigung der Rechnungsangaben:";

    /// <summary>
    /// Pflichtprüfung vor der Belegerzeugung. Jeder Fehler wird höchstens einmal gemeldet.
    /// </summary>
    public static IReadOnlyList<AngabenBerichtigungsFehler> Pruefe(
        IReadOnlyList<BerichtigteAngabe> angaben)
    {
        var fehlerliste = new List<AngabenBerichtigungsFehler>();
        // A null list becomes empty and null entries are dropped, so a list holding only nulls
        // reports KeineAngaben.
        var entwuerfe = (angaben ?? Array.Empty<BerichtigteAngabe>())
            .Where(a => a != null).ToList();

        // With no usable entries, KeineAngaben is the only error returned and no per-entry checks
        // run.
        if (entwuerfe.Count == 0)
        {
            fehlerliste.Add(AngabenBerichtigungsFehler.KeineAngaben);
            return fehlerliste;
        }

        foreach (var angabe in entwuerfe)
        {
            // A null field and the NichtGesetzt placeholder both count as a missing field.
            if (angabe.Feld is null or BerichtigungsFeld.NichtGesetzt)
            {
                Ergaenze(fehlerliste, AngabenBerichtigungsFehler.FeldFehlt);
            }

            if (string.IsNullOrWhiteSpace(angabe.NeuerWert))
            {
                Ergaenze(fehlerliste, AngabenBerichtigungsFehler.NeuerWertFehlt);
            }

            // Bei „Sonstige Angabe" ist der Kundentext Pflicht.
            if (angabe.Feld == BerichtigungsFeld.Sonstiges
                && string.IsNullOrWhiteSpace(angabe.Kundentext))
            {
                Ergaenze(fehlerliste, AngabenBerichtigungsFehler.KundentextFehlt);
            }
        }

        return fehlerliste;
    }

    /// <summary>
    /// The Contains check keeps each error code once, in order of first occurrence; three entries
    /// that all lack a new value yield a single NeuerWertFehlt.
    /// </summary>
    private static void Ergaenze(
        List<AngabenBerichtigungsFehler> fehler, AngabenBerichtigungsFehler wert)
    {
        if (!fehler.Contains(wert))
        {
            fehler.Add(wert);
        }
    }

    /// <summary>
    /// Alt‑Wert eines Berichtigungsfeldes aus dem Dokument. Nicht abgebildete Felder sind leer.
    /// </summary>
    public static string? AltWertAusDokument(BerichtigungsFeld feld, Dokument? dokument)
    {
        // Without a document, every field has no old value.
        if (dokument is null)
        {
            return null;
        }

        switch (feld)
        {
            case BerichtigungsFeld.KundenName:
                // First and last name are trimmed and blank parts dropped before joining with a
                // space; if both are missing, the empty join becomes null.
                var kundenName = new[]
                {
                    dokument.KundeVorname?.Trim(), dokument.KundeNachname?.Trim(),
                }.Where(t => !string.IsNullOrWhiteSpace(t));
                return LeerZuNull(string.Join(" ", kundenName));

            case BerichtigungsFeld.Leistungsdatum:
                // Only dates accepted by KorrekturDatumsVorbelegung.EchtesDatum are used; anything
                // else counts as absent.
                var von = NurEchtesDatum(dokument.LeistungsdatumVon);
                var bis = NurEchtesDatum(dokument.LeistungsdatumBis);
                // Two different dates render as a range "dd.MM.yyyy - dd.MM.yyyy"; equal dates, or
                // only one present, render as that single date.
                if (von is not null && bis is not null && von != bis)
                {
                    return von.Value.ToString(DatumsFormat) + " - " + bis.Value.ToString(DatumsFormat);
                }

                var einzeln = von ?? bis;
                return einzeln?.ToString(DatumsFormat);

            case BerichtigungsFeld.Bestellnummer:
                return LeerZuNull(dokument.OrderNumber);

            case BerichtigungsFeld.ExterneReferenz:
                return LeerZuNull(dokument.ExterneRechnungsNr);

            case BerichtigungsFeld.Lieferadresse:
                var liefStrasse = LeerZuNull(dokument.Lieferstrasse?.Trim());
                // Postcode and city are joined with a space, then street and that part with ", ";
                // blank parts are left out, so a city alone yields just the city.
                var liefOrt = LeerZuNull(string.Join(" ", new[]
                {
                    dokument.LieferPlz?.Trim(), dokument.LieferOrt?.Trim(),
                }.Where(t => !string.IsNullOrWhiteSpace(t))));
                return LeerZuNull(string.Join(", ", new[] { liefStrasse, liefOrt }
                    .Where(t => t != null)));

            // Fields without a mapping here, such as Rechnungsadresse, UstIdNr or
            // Zahlungsbedingungen, yield null.
            default:
                return null;
        }
    }

    /// <summary>
    /// Leistungszeitraum aus der Eingabe: ein Datum oder zwei Daten, getrennt durch Bindestrich,
    /// Gedankenstrich oder „bis"; das frühere wird zum Beginn. <c>null</c>, wenn nicht eindeutig
    /// ein Datum oder Zeitraum erkennbar ist.
    /// </summary>
    public static (DateTime Beginn, DateTime Ende)? LeistungszeitraumAus(string neuerWert)
    {
        if (string.IsNullOrWhiteSpace(neuerWert))
        {
            return null;
        }

        // En and em dashes are first widened to " - ", then the text splits on " - ", " bis " or a
        // bare "-"; the dot-separated date formats contain no dash, so dates themselves are never
        // cut.
        var stuecke = neuerWert
            .Replace("–", " - ")
            .Replace("—", " - ")
            .Split([" - ", " bis ", "-"], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .ToList();
        // Three or more pieces are rejected rather than guessed at.
        if (stuecke.Count is < 1 or > 2)
        {
            return null;
        }

        string[] formate = [DatumsFormat, "d.M.yyyy", "dd.MM.yy", "d.M.yy"];
        var kultur = CultureInfo.GetCultureInfo("de-DE");
        var daten = new List<DateTime>(2);
        foreach (var stueck in stuecke)
        {
            // Each piece must match one of the four formats exactly under de-DE rules; one failing
            // piece rejects the whole input.
            if (!DateTime.TryParseExact(stueck, formate, kultur, DateTimeStyles.None,
                out var datum))
            {
                return null;
            }

            daten.Add(datum.Date);
        }

        var ersteseDatum = daten[0];
        // A single date gives a period that begins and ends on the same day.
        var zweites = daten.Count == 2 ? daten[1] : daten[0];
        // The pair is ordered so the earlier date is always Beginn, whatever order was typed.
        return zweites < ersteseDatum ? (zweites, ersteseDatum) : (ersteseDatum, zweites);
    }

    /// <summary>
    /// Belegzeilen je Berichtigung: „Berichtigung Feld: bisher … - richtig …" oder ohne Alt‑Wert
    /// nur der neue Wert; der Kundentext wird zur Beschreibung.
    /// </summary>
    public static IReadOnlyList<AngabenBelegzeile> Belegzeilen(
        IReadOnlyList<BerichtigteAngabe> angaben)
    {
        return (angaben ?? Array.Empty<BerichtigteAngabe>())
            .Where(a => a != null)
            .Select(a =>
            {
                var feldText = FeldAnzeige(a.Feld);
                // Without an old value only the new one is shown; a null NeuerWert leaves nothing
                // after the colon.
                var haupt = string.IsNullOrWhiteSpace(a.AlterWert)
                    ? "Berichtigung " + feldText + ": " + a.NeuerWert?.Trim()
                    : "Berichtigung " + feldText + ": bisher " + a.AlterWert.Trim() + " - richtig "
                      + a.NeuerWert?.Trim();
                // Customer text is trimmed and becomes the description, or null when blank.
                return new AngabenBelegzeile(haupt, LeerZuNull(a.Kundentext?.Trim()));
            })
            .ToList();
    }

    /// <summary>
    /// Schlusstext‑Vorbelegung: Überschrift, je Berichtigung eine Zeile und gegebenenfalls der
    /// Kundentext.
    /// </summary>
    public static IReadOnlyList<string> Schlusstextblock(IReadOnlyList<BerichtigteAngabe> angaben)
    {
        var gefuellt = (angaben ?? Array.Empty<BerichtigteAngabe>()).Where(a => a != null).ToList();
        // An empty input yields no lines at all, not even the heading.
        if (gefuellt.Count == 0)
        {
            return Array.Empty<string>();
        }

        var zeilen = new List<string> { SchlusstextUeberschrift };
        foreach (var angabe in gefuellt)
        {
            // Lines here omit the "Berichtigung " prefix used in Belegzeilen, since the heading
            // already introduces the block.
            var feldText = FeldAnzeige(angabe.Feld);
            var neu = angabe.NeuerWert?.Trim();
            // Der Alt‑Wert erscheint nur, wenn einer eingegeben wurde.
            zeilen.Add(string.IsNullOrWhiteSpace(angabe.AlterWert)
                ? feldText + ": " + neu
                : feldText + ": bisher " + angabe.AlterWert.Trim() + " - richtig " + neu);
            var kundentext = angabe.Kundentext?.Trim();
            // Customer text follows its correction as a separate line.
            if (!string.IsNullOrWhiteSpace(kundentext))
            {
                zeilen.Add(kundentext);
            }
        }

        return zeilen;
    }

    /// <summary>Anzeigename eines Berichtigungsfeldes im Beleg‑Schlusstext.</summary>
    public static string FeldAnzeige(BerichtigungsFeld? feld)
        => feld switch
        {
            BerichtigungsFeld.Rechnungsadresse => "Rechnungsadresse",
            BerichtigungsFeld.Lieferadresse => "Lieferadresse",
            BerichtigungsFeld.KundenName => "Kundenname",
            BerichtigungsFeld.UstIdNr => "USt-IdNr.",
            BerichtigungsFeld.Leistungsdatum => "Leistungsdatum",
            BerichtigungsFeld.Bestellnummer => "Bestellnummer",
            BerichtigungsFeld.ExterneReferenz => "Externe Referenz",
            BerichtigungsFeld.Zahlungsbedingungen => "Zahlungsbedingungen",
            BerichtigungsFeld.Sonstiges => "Sonstige Angabe",
            _ => "Angabe",
        };

    /// <summary>
    /// A non-blank value is returned as given, without trimming.
    /// </summary>
    private static string? LeerZuNull(string? wert)
        => string.IsNullOrWhiteSpace(wert) ? null : wert;

    private static DateTime? NurEchtesDatum(DateTime? wert)
        => KorrekturDatumsVorbelegung.EchtesDatum(wert);
}
