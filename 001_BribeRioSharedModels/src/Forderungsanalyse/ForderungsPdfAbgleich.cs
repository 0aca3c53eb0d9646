using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Vergleicht die Kopfdaten, die im PDF der Rechnung stehen, mit dem, was in Afterbuy gespeichert
/// ist. Ein Widerspruch ist eine Beobachtung, er nimmt niemandem die Entscheidung ab.
/// </summary>
public static class ForderungsPdfAbgleich
{
    /// <summary>
    /// Vergleicht die Kopfdaten, die im PDF der Rechnung stehen, mit dem, was in Afterbuy
    /// gespeichert ist. Ein Widerspruch ist eine Beobachtung, er nimmt niemandem die
    /// Entscheidung ab.
    /// </summary>
    /// <param name="rechnungNr">Rechnungsnummer.</param>
    /// <param name="brutto">Brutto.</param>
    /// <param name="belegdatum">Belegdatum.</param>
    /// <param name="zahlungszielTage">Zahlungsziel in Tagen.</param>
    /// <param name="felder">Felder.</param>
    /// <param name="seiten">Seiten.</param>
    /// <returns>Ergebnis.</returns>
    public static IReadOnlyList<ForderungsBefund> Vergleiche(
        string? rechnungNr, decimal? brutto, DateTime? belegdatum, int? zahlungszielTage,
        ForderungsPdfFelder felder, int seiten)
    {
        List<ForderungsBefund> warnungen = [];
        // Missing fields count as an empty read, so all three fields end up reported as
        // unrecognised.
        if (felder is null)
        {
            felder = new ForderungsPdfFelder();
        }

        // A missing or "?" stored number skips the comparison. A missing PDF number is reported
        // below as unrecognised, not as a difference.
        if (felder.Rechnungsnummer is { } nummer
            && !string.IsNullOrWhiteSpace(rechnungNr)
            && rechnungNr.Trim() != "?"
            && !GleicheNummer(nummer.Wert, rechnungNr!))
        {
            warnungen.Add(Befund(
                "pdf_nummer_abweichung",
                rechnungNr,
                nummer.Seite,
                $"pdf={nummer.Wert.Trim()};db={rechnungNr!.Trim()}"));
        }

        if (felder.Gesamtbetrag is { } summe && brutto.HasValue)
        {
            // The tolerance is inclusive: 100.00 against 100.01 passes, while 100.00 against
            // 100.02 is reported.
            if (Math.Abs(summe.Wert - brutto.Value) > Toleranz)
            {
                warnungen.Add(Befund(
                    "pdf_betrag_abweichung",
                    rechnungNr,
                    summe.Seite,
                    $"pdf={Betrag(summe.Wert)};db={Betrag(brutto.Value)}"));
            }
        }

        // Differences in days and due date become one finding. Its page is the first one found,
        // with days taking precedence over due date.
        List<string> abweichungenZahlungsziel = new();
        int? seiteZahlungsziel = null;
        if (felder.ZahlungszielTage is { } tage && zahlungszielTage.HasValue)
        {
            if (tage.Wert != zahlungszielTage.Value)
            {
                abweichungenZahlungsziel.Add(
                    $"pdf_tage={Zahl(tage.Wert)};db_tage={Zahl(zahlungszielTage.Value)}");
                seiteZahlungsziel ??= tage.Seite;
            }
        }

        if (felder.FaelligAm is { } faellig && belegdatum.HasValue)
        {
            // The due date is only checked when the stored days are known too. The expected date
            // is document date plus days; for example, 30 days after the document date. Time of
            // day is ignored on both sides.
            if (zahlungszielTage.HasValue)
            {
                DateTime erwartet = belegdatum.Value.Date.AddDays(zahlungszielTage.Value);
                if (faellig.Wert.Date != erwartet)
                {
                    abweichungenZahlungsziel.Add(
                        $"pdf_faellig={Tag(faellig.Wert)};db_faellig={Tag(erwartet)}");
                    seiteZahlungsziel ??= faellig.Seite;
                }
            }
        }

        if (abweichungenZahlungsziel.Count > 0)
        {
            warnungen.Add(Befund(
                "pdf_zahlungsziel_abweichung",
                rechnungNr,
                seiteZahlungsziel,
                string.Join(";", abweichungenZahlungsziel)));
        }

        List<string> nichtErkannt = new();
        if (felder.Rechnungsnummer is null)
        {
            nichtErkannt.Add(FeldRechnungsnummer);
        }

        if (felder.Gesamtbetrag is null)
        {
            nichtErkannt.Add(FeldGesamtbetrag);
        }

        // Payment terms count as recognised if either days or due date were read.
        if (felder.ZahlungszielTage is null && felder.FaelligAm is null)
        {
            nichtErkannt.Add(FeldZahlungsziel);
        }

        if (nichtErkannt.Count > 0)
        {
            // This is only a hint and carries no page, because it covers several fields.
            warnungen.Add(new ForderungsBefund
            {
                Code = "pdf_feld_nicht_erkannt",
                Schwere = "hinweis",
                Werte = "felder=" + string.Join(",", nichtErkannt),
                Quelle = Quelle(rechnungNr, null)
            });
        }

        return warnungen;
    }

    private static ForderungsBefund Befund(string code, string? rechnungNr, int? seite, string werte)
    {
        return new ForderungsBefund
        {
            Code = code,
            Schwere = "klaeren",
            Werte = werte,
            Quelle = Quelle(rechnungNr, seite)
        };
    }

    private static ForderungsQuelle Quelle(string? rechnungNr, int? seite)
    {
        return new ForderungsQuelle
        {
            Art = "pdf",
            Bezeichnung = string.IsNullOrWhiteSpace(rechnungNr)
                ? "PDF der Rechnung"
                : $"PDF der Rechnung {rechnungNr!.Trim()}",
            Status = "geprueft",
            Seite = seite,
            Erforderlich = true
        };
    }

    /// <summary>
    /// Prüft, ob die Rechnungsnummer im PDF und die in der Datenbank dieselbe Rechnung meinen.
    /// Gleiche Ziffernfolgen gelten als gleich, ebenso eine reine Nummer, die als letzte
    /// Ziffernfolge in der anderen Nummer steht. Tragen beide Nummern Buchstaben und sind
    /// verschieden, gelten sie als abweichend.
    /// </summary>
    public static bool GleicheNummer(string pdf, string datenbank)
    {
        string a = ForderungsPdfLeser.NormalisiereKennung(pdf);
        string b = ForderungsPdfLeser.NormalisiereKennung(datenbank);
        // If either side normalises to empty, they match only when both are empty.
        if (a.Length == 0 || b.Length == 0)
        {
            return a == b;
        }

        if (a == b)
        {
            return true;
        }

        // Two different numbers that both carry letters are never reconciled through their digits.
        if (a.Any(char.IsAsciiLetter) && b.Any(char.IsAsciiLetter))
        {
            return false;
        }

        string wortA = new(a.Where(char.IsAsciiDigit).ToArray());
        string wortB = new(b.Where(char.IsAsciiDigit).ToArray());
        if (wortA.Length == 0 || wortB.Length == 0)
        {
            return false;
        }

        if (wortA == wortB)
        {
            return true; // dieselbe Folge, verschieden geführt und geschrieben
        }

        // Eine reine Nummer gilt als gleich, wenn sie die letzte Ziffernfolge der anderen ist.
        if (!IstReineNummer(datenbank))
        {
            (string, string) nummer = IstReineNummer(pdf) ? (wortA, datenbank) : ("", null)!;
            // When the stored number carries more than digits, only a purely numeric PDF number is
            // looked for as its last digit run. For example, PDF "4711" matches stored
            // "RE-7-4711", although the full digit strings "4711" and "74711" differ. Otherwise
            // the pair is empty and the check fails.
            if (nummer.Item1.Length > 0 && LetzteZiffernfolge(nummer.Item2) == nummer.Item1)
            {
                return true;
            }
        }
        else
        {
            // When the stored number is purely numeric, it is looked for as the last digit run of
            // the raw PDF number.
            var (nummer, eingebettet) = (wortB, pdf);
            if (nummer.Length > 0 && LetzteZiffernfolge(eingebettet) == nummer)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IstReineNummer(string nummer)
    {
        return !string.IsNullOrWhiteSpace(nummer) && nummer.Trim().All(char.IsAsciiDigit);
    }

    private static string LetzteZiffernfolge(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        int ende = text.Length - 1;
        while (ende >= 0 && !char.IsAsciiDigit(text[ende]))
        {
            ende--;
        }

        if (ende < 0)
        {
            return "";
        }

        int anfang = ende;
        while (anfang > 0 && char.IsAsciiDigit(text[anfang - 1]))
        {
            anfang--;
        }

        // Leading zeros are dropped, so "X-00450" yields "450"; a run of zeros alone yields "0"
        // rather than an empty string.
        string ziffern = text[anfang..(ende + 1)].TrimStart('0');
        return ziffern.Length == 0 ? "0" : ziffern;
    }

    /// <summary>
    /// Invariant culture keeps the values in findings identical on any server culture, for example
    /// "1234.50".
    /// </summary>
    private static string Betrag(decimal wert) => wert.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private static string Zahl(int wert) => wert.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string Tag(DateTime wert) => wert.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Abweichung von einem Cent geht durch Rundungsärger der Erfassung durch.</summary>
    public static readonly decimal Toleranz = 0.01m;

    /// <summary>Name des Felds Rechnungsnummer.</summary>
    public const string FeldRechnungsnummer = "rechnungsnummer";

    /// <summary>Name des Felds Gesamtbetrag.</summary>
    public const string FeldGesamtbetrag = "gesamtbetrag";

    /// <summary>Name des Felds Zahlungsziel.</summary>
    public const string FeldZahlungsziel = "zahlungsziel";
}
