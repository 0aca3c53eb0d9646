using System.Globalization;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Beleg;

/// <summary>
/// Gemeinsame Erzeugung der Erkennungs-/Prüfliste für einen Beleg.
/// Jedes Feld ergibt einen Eintrag mit dem Status Erkannt, Vorschlag, Prüfen
/// oder Warnung. Abgeleitete Werte nennen ihre Quelle aus
/// <see cref="BelegErkennungsQuellen"/>, etwa
/// <c>Fälligkeit 12.07.2026 abgeleitet: Zahlungsziel</c>.
/// </summary>
public static class BelegErkennungsCheckliste
{
    /// <summary>
    /// All amounts and rates are formatted with the German culture whatever the thread culture is,
    /// so 1234.5 prints as "1.234,50 €".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Verbindlicher Hinweistext für eine fehlende Kategorie.
    /// </summary>
    public const string KategorieFehltText =
        "Kategorie fehlt — Vorschlag über „Kontierung vorschlagen“";

    /// <summary>
    /// Baut die Checkliste für den erfassten/bearbeiteten Beleg.
    /// </summary>
    /// <param name="kategorieVorschlag">Optionaler Kategorievorschlag
    /// (SKR-/Kategorie-Vorschlag); nicht persistiert, nur als Vorschlag gewertet.</param>
    public static List<BelegPruefItem> Erstelle(
        BelegModel beleg,
        BelegErkennungsQuellen? quellen = null,
        DuplicateCheckResult? dublette = null,
        LieferantHistorieErgebnis? historie = null,
        string? kategorieVorschlag = null)
    {
        var items = new List<BelegPruefItem>();
        // A missing document gives an empty list instead of an exception.
        if (beleg == null) return items;

        // With recognition sources the wording is "erkannt"; in a later check without sources the
        // same fields read "vorhanden".
        var erkannt = quellen != null ? "erkannt" : "vorhanden";

        // ── Lieferant ─────────────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(beleg.ZahlungsempfaengerName))
            items.Add(Ok("Lieferant", $"Lieferant „{beleg.ZahlungsempfaengerName.Trim()}“ {erkannt}"));
        else
            items.Add(Pruefen("Lieferant", "Lieferant nicht erkannt — bitte erfassen"));

        // ── Rechnungsnummer ───────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(beleg.ExterneRechnungsNr))
            items.Add(Ok("Rechnungsnummer", $"Rechnungsnummer „{beleg.ExterneRechnungsNr.Trim()}“ {erkannt}"));
        else
            items.Add(Pruefen("Rechnungsnummer", "Rechnungsnummer nicht erkannt — bitte prüfen"));

        // ── Betrag / Steuer ───────────────────────────────────────────────
        if (beleg.Brutto > 0m)
            items.Add(Ok("Betrag", $"Brutto {Geld(beleg.Brutto)} {erkannt}"));
        else if (beleg.Brutto < 0m)
            items.Add(Ok("Betrag", $"Gutschrift: Brutto {Geld(beleg.Brutto)} {erkannt}"));
        else
            items.Add(Pruefen("Betrag", "Betrag nicht erkannt — bitte prüfen"));

        // An explicit rate wins over rates taken from the lines. A named source makes it only a
        // suggestion, even though the rate is set.
        if (beleg.SteuersatzProzent.HasValue)
        {
            if (!string.IsNullOrWhiteSpace(quellen?.SteuersatzQuelle))
                items.Add(Vorschlag("Steuer", ($"USt {beleg.SteuersatzProzent.Value.ToString("0.##", De)} % ({Geld(beleg.Ust)}) " +
                    Abgeleitet(quellen.SteuersatzQuelle))));
            else
                items.Add(Ok("Steuer", $"USt {beleg.SteuersatzProzent.Value.ToString("0.##", De)} % ({Geld(beleg.Ust)}) {erkannt}"));
        }
        else if (BelegSteuerlage.IstGemischtAusPositionen(beleg))
        {
            // Reached only when two or more valid line rates exist and the amounts reconcile, e.g.
            // "USt gemischt 19 % / 7 % aus den Positionen".
            items.Add(Vorschlag("Steuer",
                $"USt gemischt {SatzListe(BelegSteuerlage.Saetze(beleg))} aus den Positionen ({Geld(beleg.Ust)})"));
        }
        else
            items.Add(Pruefen("Steuer", "Steuersatz nicht eindeutig — bitte prüfen"));

        // ── Datum ─────────────────────────────────────────────────────────
        if (beleg.Rechnungsdatum != DateTime.MinValue)
            items.Add(Ok("Datum", $"Rechnungsdatum {beleg.Rechnungsdatum:dd.MM.yyyy} {erkannt}"));
        else // Pflichtdatum: bewusst ein Prüfpunkt.
            items.Add(Pruefen("Datum", "Rechnungsdatum nicht erkannt — bitte prüfen"));

        // ── Fälligkeit ────────────────────────────────────────────────────
        // Die aus dem Rechnungsdatum abgeleitete Fälligkeit ist ein *Vorschlag*,
        // kein erkanntes Feld; bei einem bezahlten Beleg bleibt sie ein Vorschlag.
        if (beleg.FaelligkeitAusRechnungsdatum)
        {
            // A derived due date stays a suggestion only if three things hold: the invoice is
            // paid, the invoice date is set, and the due date still equals that date. Any other
            // combination becomes a check item.
            if (beleg.Bezahlt && beleg.Rechnungsdatum != DateTime.MinValue && beleg.FaelligAm.Date == beleg.Rechnungsdatum.Date)
                items.Add(Vorschlag("Fälligkeit",
                    $"Beleg bereits bezahlt — Fälligkeit {beleg.FaelligAm:dd.MM.yyyy} aus Rechnungsdatum abgeleitet; kein erkanntes Zahlungsziel"));
            else
                items.Add(Pruefen("Fälligkeit", "Abgeleitete Fälligkeit passt nicht mehr zum bezahlten Beleg — bitte prüfen"));
        }
        else if (!string.IsNullOrWhiteSpace(quellen?.FaelligkeitQuelle) && beleg.FaelligAm != DateTime.MinValue)
            items.Add(Vorschlag("Fälligkeit", $"Fälligkeit {beleg.FaelligAm:dd.MM.yyyy} {Abgeleitet(quellen.FaelligkeitQuelle)}"));
        else if (quellen?.FaelligkeitErkannt == true && beleg.FaelligAm != DateTime.MinValue)
            items.Add(Ok("Fälligkeit", $"Fälligkeit {beleg.FaelligAm:dd.MM.yyyy} erkannt"));
        else if (beleg.FaelligAm == DateTime.MinValue || beleg.FaelligAm.Date == beleg.Rechnungsdatum.Date)
            items.Add(Pruefen("Fälligkeit", "Fälligkeit nicht eindeutig erkannt — bitte prüfen"));
        else // FaelligAm abweichend vom Datum, aber kein Zahlungsziel angegeben
            items.Add(Ok("Fälligkeit", $"Fälligkeit {beleg.FaelligAm:dd.MM.yyyy} {erkannt}"));

        // ── IBAN ──────────────────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(beleg.Iban))
        {
            // An empty IBAN produces no entry at all. An IBAN that fails the check is shown
            // unchanged in the detail.
            if (IbanErkennung.IstGueltig(beleg.Iban))
                items.Add(Ok("IBAN", $"IBAN {beleg.Iban.Trim()} {erkannt}"));
            else
                items.Add(Warnung("IBAN", "IBAN-Prüfziffer ungültig — bitte kontrollieren", beleg.Iban.Trim()));
        }

        // ── Skonto ────────────────────────────────────────────────────────
        if ((beleg.SkontoProzent ?? 0m) > 0m)
        {
            // A saving is shown only for a positive gross amount, so credit notes get none.
            // Example: 482,00 € at 2 % gives 9,64 €, rounded to cents with halves away from zero.
            var ersparnis = beleg.Brutto > 0m
                ? $" (spart {Geld(Math.Round(beleg.Brutto * beleg.SkontoProzent!.Value / 100m, 2, MidpointRounding.AwayFromZero))})"
                : string.Empty;
            // Without a deadline date the "bis" part is left out and the rate still shows.
            var bis = beleg.SkontoBisDatum.HasValue
                ? $" bis {beleg.SkontoBisDatum:dd.MM.yyyy}"
                : string.Empty;
            items.Add(Vorschlag("Skonto",
                $"Skonto möglich: {beleg.SkontoProzent.Value.ToString("0.##", De)} %{bis}{ersparnis}"));
        }

        // ── Kategorie ─────────────────────────────────────────────────────
        // Im Erfassungsweg (quellen != null) gilt eine fehlende Kategorie nie als
        // Prüfpunkt; erscheinen kann nur ein vorhandener Kategorievorschlag. In der
        // nachträglichen Prüfung (quellen == null) bleibt „Kategorie fehlt" ein
        // Prüfpunkt.
        if (!string.IsNullOrWhiteSpace(beleg.Kategorie))
            items.Add(Ok("Kategorie", $"Kategorie „{beleg.Kategorie.Trim()}“ gesetzt"));
        else if (quellen != null)
        {
            // In the capture path, a missing category with no suggestion adds no entry.
            if (!string.IsNullOrWhiteSpace(kategorieVorschlag))
                items.Add(Vorschlag("Kategorie", $"Kategorie vorgeschlagen: {kategorieVorschlag.Trim()}"));
        }
        else if (!string.IsNullOrWhiteSpace(kategorieVorschlag))
            items.Add(Vorschlag("Kategorie", $"Kategorie vorgeschlagen: {kategorieVorschlag.Trim()}"));
        else
            items.Add(Pruefen("Kategorie", KategorieFehltText));

        // ── Wiederkehrend ─────────────────────────────────────────────────
        // Ohne Historie entfällt der Vorschlag; eine Markierung am Beleg gilt immer.
        if (beleg.IstWiederkehrend)
            items.Add(Ok("Wiederkehrend", "Als wiederkehrende Ausgabe markiert"));
        else if (historie?.IstWiederkehrendVerdacht == true)
        {
            // The interval part is dropped when the history gives no number of days.
            var intervall = historie.IntervallTage is { } tage ? $" (ca. alle {tage} Tage)" : string.Empty;
            items.Add(Vorschlag("Wiederkehrend", $"Wiederkehrende Ausgabe erkannt{intervall}"));
        }

        // ── Ausreißer-Signal ─────────────────────────────────────────────
        // Nur INFORMATIV: eine auffällige Rechnung blockiert nichts und ist
        // kein Fehler. Der Hinweis nennt den durchschnittlichen Betrag des
        // Lieferanten — z.B. „Diese Rechnung ist 128 % höher als der Durchschnitt
        // der letzten 6 Monate (482,00 €)". Fehlt die Historie (oder ist der Betrag
        // unauffällig), erscheint hier nichts.
        if (historie?.IstAusreisser == true && historie.AbweichungProzent is { } abweichung)
        {
            // The sign picks the wording and the value is printed as a whole absolute percent,
            // e.g. -35.4 gives "35 % niedriger".
            var richtung = abweichung >= 0 ? "höher" : "niedriger";
            items.Add(Warnung("Betrag",
                $"Diese Rechnung ist {Math.Abs(abweichung):0} % {richtung} als der Durchschnitt der letzten {6} Monate ({Geld(historie.DurchschnittBrutto)}, {historie.AnzahlBelegeZeitraum} Belege)"));
        }

        // ── Dublette ──────────────────────────────────────────────────────
        // Ein NIEDRIGER Treffer ergibt hier keinen Eintrag (OCR liest Rechnungs-
        // nummern regelmäßig daneben), außer er beruht auf der Beleg-ID.
        if (dublette?.Hit is { } hit && (dublette.Confidence != DuplicateConfidence.Niedrig || dublette.Match == DuplicateMatch.BelegId))
        {
            // "NIEDRIG" is reached only for a match on the Beleg-ID, since other low hits are
            // filtered out above.
            var stufe = dublette.Confidence switch
            {
                DuplicateConfidence.Hoch => "HOCH",
                DuplicateConfidence.Mittel => "MITTEL",
                _ => "NIEDRIG",
            };
            // Only high confidence is a warning. Medium hits and low hits on the Beleg-ID are
            // check items.
            items.Add(new BelegPruefItem
            {
                Status = dublette.Confidence == DuplicateConfidence.Hoch
                    ? BelegPruefStatus.Warnung
                    : BelegPruefStatus.Pruefen,
                Feld = "Dublette",
                Titel = $"Dublettenverdacht ({stufe}): {dublette.Reason}",
                Detail = $"Treffer #{hit.Id} · {hit.ExterneRechnungsNr ?? "-"} · {Geld(hit.Brutto)}",
            });
        }

        // ── Beleg vorhanden ───────────────────────────────────────────────
        var dokument = beleg.BelegVorhanden == true
            || !string.IsNullOrWhiteSpace(beleg.BelegUrls)
            || !string.IsNullOrWhiteSpace(beleg.FileName);
        // Any one of the flag, stored URLs or a file name counts as a document being present.
        if (!dokument)
            items.Add(Warnung("Beleg", "Kein PDF/Beleg hinterlegt — bitte Original anhängen"));

        return items;
    }

    /// <summary>
    /// "C" with de-DE places the euro sign after the amount and uses a comma for decimals.
    /// </summary>
    private static string Geld(decimal betrag) => betrag.ToString("C", De);

    private static string SatzListe(IReadOnlyList<decimal> saetze) =>
        string.Join(" / ", saetze.Select(satz => $"{satz.ToString("0.##", De)} %"));

    /// <summary>
    /// Formuliert die Quellenangabe eines abgeleiteten Werts. Ein Maschinen-Stempel
    /// (nur a-z und <c>_</c>) ergibt seinen Detailtext hinter <c>:</c> bzw. ohne
    /// Detail <c>"aus der Rechnung abgeleitet"</c>; jede andere Quelle wird
    /// unverändert genannt.
    /// </summary>
    private static string Abgeleitet(string quelle)
    {
        // Examples: "zahlungsziel:Zahlungsziel 14 Tage" gives "abgeleitet: Zahlungsziel 14 Tage".
        // "zahlungsziel" gives "aus der Rechnung abgeleitet". "Zahlungsziel" is not a stamp
        // because of the capital letter, so it gives "abgeleitet: Zahlungsziel".
        var trimmed = quelle.Trim();
        var doppelpunkt = trimmed.IndexOf(':');
        // Only the text before the first colon is tested; any later colons stay in the detail.
        var slug = doppelpunkt < 0 ? trimmed : trimmed[..doppelpunkt];
        // Maschinen-Stempel sind ASCII-Slugs — ausdrücklich nur a-z/_ zulassen.
        var istMaschinenSlug = slug.Length > 0
            && slug.All(c => c is >= 'a' and <= 'z' or '_');

        // An empty slug (a leading colon), capitals, digits or spaces make the source free text,
        // and it is returned whole including the colon.
        if (!istMaschinenSlug)
            return "abgeleitet: " + trimmed;

        var detail = doppelpunkt < 0 ? string.Empty : trimmed[(doppelpunkt + 1)..].Trim();
        if (detail.Length > 0)
            return "abgeleitet: " + detail;

        return "aus der Rechnung abgeleitet";
    }

    /// <summary>
    /// Ok maps to the status Erkannt. Only Warnung can carry a detail.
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

    private static BelegPruefItem Warnung(string feld, string titel, string? detail = null) => new()
    {
        Status = BelegPruefStatus.Warnung,
        Feld = feld,
        Titel = titel,
        Detail = detail,
    };
}
