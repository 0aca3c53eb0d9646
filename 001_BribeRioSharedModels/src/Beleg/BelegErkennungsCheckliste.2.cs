/*
 * Builds the review checklist for a document as a list of BelegPruefItem rows, each with one of
 * four statuses. BelegErkennungsQuellen holds per-field flags for what the AI recognized.
 * AbgeglichenMit keeps a flag only while the saved document still holds the recognized value.
 * Erstelle walks the document in a fixed order and adds one row per check: header fields, due
 * date, IBAN, cash discount, category, recurrence, amount outlier, duplicate and attached file.
 * Its optional inputs (sources, duplicate result, supplier history, category suggestion) only add
 * or reword rows, and a null document yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Beleg;

/// <summary>
/// Eine Zeile der Erkennungs-Checkliste im Beleg-Editor.
/// </summary>
public sealed class BelegPruefItem
{
    public BelegPruefStatus Status { get; init; }
    public string Feld { get; init; } = string.Empty;
    public string Titel { get; init; } = string.Empty;
    /// <summary>
    /// Set only by the Warnung helper and by the duplicate row, so it is null on every other row.
    /// </summary>
    public string? Detail { get; init; }
}

/// <summary>
/// Welche Kopf-Felder wirklich von der KI erkannt wurden
/// (AbgeglichenMit) — steuert, was die Checkliste als „erkannt" listet.
/// </summary>
public sealed class BelegErkennungsQuellen
{
    public bool RechnungsNrErkannt { get; set; }
    public bool DatumErkannt { get; set; }
    public bool FaelligkeitErkannt { get; set; }
    public bool BetragErkannt { get; set; }
    public bool LieferantErkannt { get; set; }
    public bool IbanErkannt { get; set; }
    public bool SkontoErkannt { get; set; }

    /// <summary>
    /// Gleicht die Erkannt-Flags gegen den gespeicherten Beleg ab: ein Feld
    /// gilt nur dann weiter als erkannt, wenn sein Wert im gespeicherten
    /// Beleg noch dem erkannten Wert entspricht. Ohne zwei verschiedene
    /// Belege bleiben die Flags unverändert.
    /// </summary>
    public BelegErkennungsQuellen AbgeglichenMit(BelegModel? aiBeleg, BelegModel beleg)
    {
        // Returns this same instance rather than a copy, so later changes to its settable flags
        // show through every reference to it.
        if (aiBeleg is null || beleg is null || ReferenceEquals(aiBeleg, beleg))
        {
            return this;
        }

        // Null and whitespace-only values both become empty, so two missing values count as equal.
        // " de12 " matches "DE12".
        static string Norm(string? s) => (s ?? string.Empty).Trim().ToUpperInvariant();
        // Tolerance of two cents: 100.00 against 100.02 stays recognized, against 100.03 it does
        // not.
        static bool NaheBei(decimal a, decimal b) => Math.Abs(a - b) <= 0.02m;

        // Each flag is ANDed with its current value, so it can only fall from true to false and
        // never becomes true here. The Skonto comparison is exact nullable equality, so two nulls
        // match.
        return new BelegErkennungsQuellen
        {
            RechnungsNrErkannt = RechnungsNrErkannt
                && Norm(beleg.ExterneRechnungsNr) == Norm(aiBeleg.ExterneRechnungsNr),
            DatumErkannt = DatumErkannt
                && beleg.Rechnungsdatum.Date == aiBeleg.Rechnungsdatum.Date,
            FaelligkeitErkannt = FaelligkeitErkannt
                && beleg.FaelligAm.Date == aiBeleg.FaelligAm.Date,
            BetragErkannt = BetragErkannt && NaheBei(beleg.Brutto, aiBeleg.Brutto),
            LieferantErkannt = LieferantErkannt
                && Norm(beleg.ZahlungsempfaengerName) == Norm(aiBeleg.ZahlungsempfaengerName),
            IbanErkannt = IbanErkannt && Norm(beleg.Iban) == Norm(aiBeleg.Iban),
            SkontoErkannt = SkontoErkannt
                && beleg.SkontoProzent == aiBeleg.SkontoProzent,
        };
    }
}

/// <summary>
/// Baut die Erkennungs-Checkliste der Belegprüfung: erkannt (Erkannt) sagt,
/// welches Feld vorliegt; offene Punkte stehen als „Pruefen"; Vorschläge
/// sind Info ohne Handlungszwang; Warnungen betreffen ungültige IBAN,
/// Betrags-Ausreißer, Dubletten oder fehlenden Beleg.
/// </summary>
public static class BelegErkennungsCheckliste
{
    /// <summary>
    /// Title of the Pruefen row used when the document has no category and no suggestion was passed
    /// in.
    /// </summary>
    public const string KategorieFehltText =
        "Kategorie fehlt — Vorschlag über „Kontierung vorschlagen“";

    public static List<BelegPruefItem> Erstelle(
        BelegModel? beleg,
        BelegErkennungsQuellen? quellen = null,
        DuplicateCheckResult? dublette = null,
        LieferantHistorieErgebnis? historie = null,
        string? kategorieVorschlag = null)
    {
        // A null document gives an empty list, not null, so callers can always enumerate the
        // result.
        var items = new List<BelegPruefItem>();
        if (beleg is null)
        {
            return items;
        }

        static string Geld(decimal betrag) => betrag.ToString("C", De);
        // Passing any sources object only changes the wording from "vorhanden" to "erkannt". Of
        // its flags, only FaelligkeitErkannt is read below.
        var herkunft = quellen is null ? "vorhanden" : "erkannt";

        // --- Kopf-Felder ---
        if (!string.IsNullOrWhiteSpace(beleg.ZahlungsempfaengerName))
        {
            items.Add(Ok("Lieferant", $"Lieferant „{beleg.ZahlungsempfaengerName.Trim()}“ {herkunft}"));
        }
        else
        {
            items.Add(Pruefen("Lieferant", "Lieferant nicht erkannt — bitte erfassen"));
        }

        if (!string.IsNullOrWhiteSpace(beleg.ExterneRechnungsNr))
        {
            items.Add(Ok("Rechnungsnummer", $"Rechnungsnummer „{beleg.ExterneRechnungsNr.Trim()}“ {herkunft}"));
        }
        else
        {
            items.Add(Pruefen("Rechnungsnummer", "Rechnungsnummer nicht erkannt — bitte prüfen"));
        }

        // A zero or negative gross amount is treated as not recognized.
        if (beleg.Brutto > 0)
        {
            items.Add(Ok("Betrag", $"Brutto {Geld(beleg.Brutto)} {herkunft}"));
        }
        else
        {
            items.Add(Pruefen("Betrag", "Betrag nicht erkannt — bitte prüfen"));
        }

        // Only a missing rate triggers Pruefen. A rate of 0 still produces an Erkannt row.
        if (beleg.SteuersatzProzent != null)
        {
            items.Add(Ok("Steuer", $"USt {beleg.SteuersatzProzent.Value.ToString("0.##", De)} % ({Geld(beleg.Ust)}) {herkunft}"));
        }
        else
        {
            items.Add(Pruefen("Steuer", "Steuersatz nicht eindeutig — bitte prüfen"));
        }

        // DateTime.MinValue serves as the "no date" marker here and in the due-date checks below.
        if (beleg.Rechnungsdatum != DateTime.MinValue)
        {
            items.Add(Ok("Datum", $"Rechnungsdatum {beleg.Rechnungsdatum:dd.MM.yyyy} {herkunft}"));
        }
        else
        {
            items.Add(Pruefen("Datum", "Rechnungsdatum nicht erkannt — bitte prüfen"));
        }

        // Fälligkeit: abgeleitet (Rechnungsdatum) > erkannt > unklar > vorhanden
        if (beleg.FaelligkeitAusRechnungsdatum)
        {
            // Bei einer bezahlten Rechnung ohne echte Zahlungsfrist ist das
            // Rechnungsdatum der Fallback und wird nur als Vorschlag gezeigt.
            var bezahltUndSelbesTag = beleg.Bezahlt
                && beleg.Rechnungsdatum != DateTime.MinValue
                && beleg.FaelligAm.Date == beleg.Rechnungsdatum.Date;
            // Example: paid, invoice date 03.05., due 03.05. gives Vorschlag. If the derived due
            // date no longer equals the invoice date, or the document is unpaid, the row becomes
            // Pruefen.
            items.Add(bezahltUndSelbesTag
                ? Vorschlag("Fälligkeit", $"Beleg bereits bezahlt — Fälligkeit {beleg.FaelligAm:dd.MM.yyyy} aus Rechnungsdatum abgeleitet; kein erkanntes Zahlungsziel")
                : Pruefen("Fälligkeit", "Abgeleitete Fälligkeit passt nicht mehr zum bezahlten Beleg — bitte prüfen"));
        }
        else if (quellen?.FaelligkeitErkannt == true && beleg.FaelligAm != DateTime.MinValue)
        {
            items.Add(Ok("Fälligkeit", $"Fälligkeit {beleg.FaelligAm:dd.MM.yyyy} erkannt"));
        }
        else if (beleg.FaelligAm == DateTime.MinValue || beleg.FaelligAm.Date == beleg.Rechnungsdatum.Date)
        {
            items.Add(Pruefen("Fälligkeit", "Fälligkeit nicht eindeutig erkannt — bitte prüfen"));
        }
        else
        {
            items.Add(Ok("Fälligkeit", $"Fälligkeit {beleg.FaelligAm:dd.MM.yyyy} {herkunft}"));
        }

        // No IBAN at all adds no row. Only a present but invalid IBAN raises a warning.
        if (!string.IsNullOrWhiteSpace(beleg.Iban))
        {
            // IstGueltig strips whitespace and uppercases before checking length, form and mod-97.
            // A DE IBAN must have exactly 22 characters.
            if (IbanErkennung.IstGueltig(beleg.Iban))
            {
                items.Add(Ok("IBAN", $"IBAN {beleg.Iban.Trim()} {herkunft}"));
            }
            else
            {
                items.Add(Warnung("IBAN", "IBAN-Prüfziffer ungültig — bitte kontrollieren", beleg.Iban.Trim()));
            }
        }

        // --- Skonto (Vorschlag) ---
        if (beleg.SkontoProzent.GetValueOrDefault() > 0)
        {
            // Example: gross 119.00 at 2 % gives 2.38 after rounding away from zero to cents. The
            // hint is dropped when gross is not positive.
            var ersparnis = beleg.Brutto > 0
                ? $" (spart {Geld(Math.Round(beleg.Brutto * beleg.SkontoProzent!.Value / 100m, 2, MidpointRounding.AwayFromZero))})"
                : string.Empty;
            var bis = beleg.SkontoBisDatum is null ? string.Empty : $" bis {beleg.SkontoBisDatum:dd.MM.yyyy}";
            items.Add(Vorschlag("Skonto", $"Skonto möglich: {beleg.SkontoProzent.Value.ToString("0.##", De)} %{bis}{ersparnis}"));
        }

        // --- Kategorie ---
        if (!string.IsNullOrWhiteSpace(beleg.Kategorie))
        {
            // An already set category takes precedence over any suggestion.
            items.Add(Ok("Kategorie", $"Kategorie „{beleg.Kategorie.Trim()}“ gesetzt"));
        }
        else if (!string.IsNullOrWhiteSpace(kategorieVorschlag))
        {
            items.Add(Vorschlag("Kategorie", $"Kategorie vorgeschlagen: {kategorieVorschlag.Trim()}"));
        }
        else
        {
            items.Add(Pruefen("Kategorie", KategorieFehltText));
        }

        // --- Wiederkehrend / Ausreißer (Lieferanten-Historie) ---
        if (beleg.IstWiederkehrend)
        {
            // A row appears only when the document is marked recurring or the history suggests it.
            // Otherwise recurrence is silent.
            items.Add(Ok("Wiederkehrend", "Als wiederkehrende Ausgabe markiert"));
        }
        else if (historie?.IstWiederkehrendVerdacht == true)
        {
            var intervall = historie.IntervallTage is null ? string.Empty : $" (ca. alle {historie.IntervallTage} Tage)";
            items.Add(Vorschlag("Wiederkehrend", $"Wiederkehrende Ausgabe erkannt{intervall}"));
        }

        // Needs both the outlier flag and a computed deviation. Example: -45 is shown as "45 %
        // niedriger", and 0 counts as "höher".
        if (historie?.IstAusreisser == true && historie.AbweichungProzent is { } abw)
        {
            var richtung = abw >= 0 ? "höher" : "niedriger";
            items.Add(Warnung("Betrag",
                $"Diese Rechnung ist {Math.Abs(abw):0} % {richtung} als der Durchschnitt der letzten {LieferantHistorieStatistik.StandardZeitraumMonate} Monate ({Geld(historie.DurchschnittBrutto)}, {historie.AnzahlBelegeZeitraum} Belege)"));
        }

        // --- Dublette (Warnung bei hoher, sonst Prüfen) ---
        if (dublette?.Hit is { } hit)
        {
            // Any confidence value other than Hoch or Mittel is shown as NIEDRIG.
            var confidence = dublette.Confidence switch
            {
                DuplicateConfidence.Hoch => "HOCH",
                DuplicateConfidence.Mittel => "MITTEL",
                _ => "NIEDRIG",
            };
            // Only high confidence escalates to Warnung. The detail shows the hit id, its invoice
            // number or "-", and its amount.
            items.Add(new BelegPruefItem
            {
                Status = dublette.Confidence == DuplicateConfidence.Hoch
                    ? BelegPruefStatus.Warnung
                    : BelegPruefStatus.Pruefen,
                Feld = "Dublette",
                Titel = $"Dublettenverdacht ({confidence}): {dublette.Reason}",
                Detail = $"Treffer #{hit.Id} · {hit.ExterneRechnungsNr ?? "-"} · {Geld(hit.Brutto)}"
            });
        }

        // --- Beleg / PDF ---
        var belegVorhanden = beleg.BelegVorhanden == true
            || !string.IsNullOrWhiteSpace(beleg.BelegUrls)
            || !string.IsNullOrWhiteSpace(beleg.FileName);
        // Any one of the flag, URLs or file name counts as an attached file.
        if (!belegVorhanden)
        {
            items.Add(Warnung("Beleg", "Kein PDF/Beleg hinterlegt — bitte Original anhängen"));
        }

        return items;
    }

    /// <summary>
    /// German culture for currency "C" and for the "0.##" rate format. Static initialization runs
    /// before Erstelle first uses it, so declaring it below Erstelle is fine.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Ok produces the Erkannt status. These helpers leave Detail null.
    /// </summary>
    private static BelegPruefItem Ok(string feld, string titel) => new()
    {
        Status = BelegPruefStatus.Erkannt,
        Feld = feld,
        Titel = titel,
    };

    private static BelegPruefItem Vorschlag(string feld, string titel) => new()
    {
        Status = BelegPruefStatus.Vorschlag,
        Feld = feld,
        Titel = titel,
    };

    private static BelegPruefItem Pruefen(string feld, string titel) => new()
    {
        Status = BelegPruefStatus.Pruefen,
        Feld = feld,
        Titel = titel,
    };

    /// <summary>
    /// The only helper that fills Detail, used here for the raw IBAN text.
    /// </summary>
    private static BelegPruefItem Warnung(string feld, string titel, string? detail = null) => new()
    {
        Status = BelegPruefStatus.Warnung,
        Feld = feld,
        Titel = titel,
        Detail = detail,
    };
}
