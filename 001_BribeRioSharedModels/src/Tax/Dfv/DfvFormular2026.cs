/*
 * Builds, recalculates and checks a 2026 form state (DfvFormularStand). Neuberechnen clears all
 * derived fields, normalizes and validates the inputs, then picks the quarterly, prior-year or
 * founding calculation and computes the regular deadline. Every finding is appended to the shared
 * Hinweise list through Melde, and a Sperrend flag marks it as blocking; later steps read earlier
 * hints to decide whether to go on. Pruefen and Deserialisieren recalculate a JSON copy and
 * compare a serialized snapshot of the derived values to detect stale stored results.
 * AngabenGeprueft is only ever cleared here, never set.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Tax.Dfv;

/// <summary>
/// Reine Formularlogik USt 1 H 2026. Ganze Euro werden durch Abschneiden der Cent gebildet.
/// </summary>
public static class DfvFormular2026
{
    public const string FormularVersion = "USt1H-2026-2025-12-29";
    /// <summary>
    /// Upper limit on absolute amounts, enforced by BetragPasst. The message text there repeats the
    /// same figure, so both must change together.
    /// </summary>
    private static readonly decimal Hoechstbetrag = 999_999_999_999m;
    /// <summary>
    /// Used by Geld and Ganz so that amounts print with German separators, e.g. 1234.5 becomes
    /// "1.234,50" with N2.
    /// </summary>
    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Shared by Serialisieren, Kopie, Deserialisieren and AbgeleiteteWerte. The snapshot
    /// comparisons only hold if every one of them serializes with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptionen = new()
    {
        WriteIndented = true,
        MaxDepth = 96
    };

    /// <summary>
    /// Any year other than 2026 throws. The new state is recalculated once, so its derived fields
    /// and standing hints exist from the start.
    /// </summary>
    public static DfvFormularStand Erstellen(int jahr = 2026)
    {
        if (jahr != 2026)
            throw new ArgumentOutOfRangeException(nameof(jahr), "Der amtliche USt-1-H-Formularstand ist ausschließlich für 2026 verfügbar.");
        DfvFormularStand stand = new() { Jahr = jahr, FormularVersion = FormularVersion };
        Neuberechnen(stand);
        return stand;
    }

    public static void Neuberechnen(DfvFormularStand stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        StrukturPruefen(stand);
        // Snapshot of the derived values before the reset. It is compared at the end to decide
        // whether the user's confirmation must be withdrawn.
        string zuvor = AbgeleiteteWerte(stand);
        stand.Hinweise = [];
        stand.Taetigkeitsmonate = 0;
        stand.FormularZeile8 = stand.Sondervorauszahlung = stand.Berechnungsgrundlage = null;
        stand.RegulaereFrist = null;
        stand.BerechnungErlaeuterung = string.Empty;
        // Must run before EingabenPruefen, because the text checks there call Length on each field
        // and would fail on null strings.
        Normalisieren(stand);
        EingabenPruefen(stand);
        // The error count is kept because VorjahrBerechnen only uses the summed single returns
        // when this source check found nothing.
        var quellenfehler = DfvQuellen.Pruefen(stand);
        foreach (var fehler in quellenfehler)
            Melde(stand, "Quelle", fehler, sperrend: true);

        // Undefined enum values have already produced a blocking hint in EingabenPruefen. Here
        // they skip both the calculation and the deadline, so the derived fields stay cleared.
        if (Enum.IsDefined(stand.Berechnungsart) && Enum.IsDefined(stand.Quellart))
        {
            bool quartal = stand.Berechnungsart == DfvBerechnungsart.VierteljaehrlichOhneSondervorauszahlung;
            if (quartal)
            {
                stand.BerechnungErlaeuterung = "Vierteljährliche Voranmeldungen: Eine Sondervorauszahlung ist nach § 47 Absatz 1 UStDV nicht anzumelden. Die Betragszeilen 8 und 9 bleiben leer.";
                if (stand.DauerfristBereitsGewaehrt) Melde(stand, "BereitsGewaehrt", "Bei bereits gewährter Dauerfristverlängerung ist für Vierteljahresmelder kein jährlicher Wiederholungsantrag erforderlich.", false);
            }
            else
            {
                bool gruendung = stand.Berechnungsart is DfvBerechnungsart.GruendungImVorjahr or DfvBerechnungsart.GruendungImAnmeldungsjahr;
                int monate = gruendung ? Taetigkeitsmonate(stand) : 12;
                stand.Taetigkeitsmonate = monate;
                // A full-year case must start by 31 Jan 2025 and end no earlier than 1 Dec 2025 to
                // cover twelve begun months. A null date passes, because the lifted comparison
                // yields false.
                if (!gruendung && (stand.TaetigkeitVon?.Date > new DateTime(2025, 1, 31) || stand.TaetigkeitBis?.Date < new DateTime(2025, 12, 1)))
                    Melde(stand, "Taetigkeitszeitraum", "Der angegebene Tätigkeitszeitraum umfasst nicht alle zwölf angefangenen Monate 2025. Den Teiljahrmodus auswählen oder die Datumsangaben berichtigen.", sperrend: true);
                // Amounts are computed only with a positive month count and none of the listed
                // input hints. Other blocking hints, such as control characters in a text field,
                // do not stop the calculation.
                if (monate > 0 && !stand.Hinweise.Any(h => h.Code is "Betragsgroesse" or "Centbetrag" or "Taetigkeitszeitraum" or "AbweichenderBetrag"))
                {
                    if (stand.Berechnungsart == DfvBerechnungsart.GruendungImAnmeldungsjahr)
                        GruendungBerechnen(stand, monate);
                    else
                        VorjahrBerechnen(stand, monate, quellenfehler.Count == 0);
                }
            }
            // Runs for both branches, whether or not any amounts could be computed.
            FristBerechnen(stand, quartal);
        }
        // Closes the hint list of every recalculation, so it is present even when the calculation
        // was skipped.
        Melde(stand, "Wirkung", "Dieser Arbeitsstand und seine PDF sind eine Vorbereitung. Speichern bewirkt weder die Antragstellung noch eine Festsetzung, Zahlung oder Anrechnung der Sondervorauszahlung.", false);
        // Withdraws the user's confirmation when any derived value changed or anything is
        // blocking. An unchanged, clean recalculation keeps the confirmation as it was.
        if (zuvor != AbgeleiteteWerte(stand) || stand.Hinweise.Any(h => h.Sperrend)) stand.AngabenGeprueft = false;
    }

    private static void VorjahrBerechnen(DfvFormularStand s, int monate, bool quelleGueltig)
    {
        decimal? verbleibend;
        decimal? angerechnet;
        // With single returns as the source, the amounts come from DfvQuellen.Summen. If the
        // source check failed, the method returns without a further hint, since those errors are
        // already reported.
        if (s.Quellart == DfvQuellart.EinzelneVoranmeldungen)
        {
            if (!quelleGueltig) return;
            (verbleibend, angerechnet) = DfvQuellen.Summen(s);
        }
        else
        {
            verbleibend = s.VorjahrVerbleibendeVorauszahlungen;
            angerechnet = s.VorjahrAngerechneteSondervorauszahlung;
        }
        // Null means "not entered", so a zero must be entered explicitly to get a result.
        if (verbleibend is null || angerechnet is null)
        {
            Melde(s, "Vorjahresbetrag", "Verbleibende Vorauszahlungen 2025 und die darin angerechnete Sondervorauszahlung müssen vollständig belegt sein; auch Null ausdrücklich eintragen.", sperrend: true);
            return;
        }
        decimal summe = verbleibend.Value + angerechnet.Value;
        bool gruendungVorjahr = s.Berechnungsart == DfvBerechnungsart.GruendungImVorjahr;
        s.Berechnungsgrundlage = gruendungVorjahr ? summe * 12 / monate : summe;
        // A scaled-up value can exceed the limit even when both inputs passed, so it is checked
        // again before any line value is set.
        if (!BetragPasst(s, s.Berechnungsgrundlage.Value, "Die berechnete Jahresgrundlage")) return;
        s.FormularZeile8 = decimal.Truncate(s.Berechnungsgrundlage.Value);
        // One eleventh, truncated toward zero, then floored at 0. Example: 13200 gives 1200. A
        // negative basis of -500 gives -45.45, truncated to -45 and clamped to 0.
        s.Sondervorauszahlung = Math.Max(0m, decimal.Truncate(s.FormularZeile8.Value / 11m));
        s.BerechnungErlaeuterung =
            $"Wirksame verbleibende Vorauszahlungen 2025 (Kz 83): {Geld(verbleibend.Value)} EUR; darin angerechnete Sondervorauszahlung (Kz 39): {Geld(angerechnet.Value)} EUR. Summe vor Sonderanrechnung: {Geld(summe)} EUR. " +
            (gruendungVorjahr ? $"Tätigkeit {s.TaetigkeitVon:dd.MM.yyyy} bis {s.TaetigkeitBis ?? new DateTime(2025, 12, 31):dd.MM.yyyy}: {monate} angefangene Kalendermonate. Hochrechnung: {Geld(summe)} × 12 / {monate}. " : "Das Vorjahr umfasst zwölf Tätigkeitsmonate. ") +
            $"Zeile 8 nach Weglassen der Cent: {Ganz(s.FormularZeile8.Value)} EUR. Ein Elftel, auf ganze EUR gekürzt und mindestens 0: {Ganz(s.Sondervorauszahlung.Value)} EUR (Zeile 9 / Kz 38). Nachweis: {s.BerechnungsNachweis}";
        // Informational only. The amount is already clamped to 0 above.
        if (s.Berechnungsgrundlage < 0) Melde(s, "NegativerSaldo", "Der Vorjahresüberschuss führt nach USt 5 E zu einer Sondervorauszahlung von 0 EUR; keine negative Sondervorauszahlung anmelden.", false);
    }

    private static void GruendungBerechnen(DfvFormularStand s, int monate)
    {
        // A missing forecast is blocking and leaves Sondervorauszahlung null, which Pruefen
        // reports as not yet determinable for output.
        if (s.ErwarteteVorauszahlungen is null) { Melde(s, "Prognose", "Die erwartete Vorauszahlungssumme des Tätigkeitszeitraums 2026 fehlt; eine erwartete Null ausdrücklich eintragen.", true); return; }
        s.Berechnungsgrundlage = s.ErwarteteVorauszahlungen;
        // Monthly average of the forecast, truncated. Example: 10000 over 7 months gives 1428.57…,
        // so 1428. The caller guarantees monate > 0.
        decimal rechnerisch = Math.Max(0m, decimal.Truncate(s.ErwarteteVorauszahlungen.Value / monate));
        s.Sondervorauszahlung = s.AbweichendeGruendungsSondervorauszahlung ?? rechnerisch;
        s.BerechnungErlaeuterung = $"Gründung im Anmeldungsjahr gemäß § 47 Absatz 3 UStDV und USt 5 E 2026. Tätigkeit {s.TaetigkeitVon:dd.MM.yyyy} bis {s.TaetigkeitBis ?? new DateTime(2026, 12, 31):dd.MM.yyyy}: {monate} angefangene Kalendermonate. Erwartete Vorauszahlungen für diesen Tätigkeitszeitraum: {Geld(s.ErwarteteVorauszahlungen.Value)} EUR. Monatsdurchschnitt: {Geld(s.ErwarteteVorauszahlungen.Value)} / {monate}; auf volle EUR gekürzt, mindestens 0: {Ganz(rechnerisch)} EUR. " +
            (s.AbweichendeGruendungsSondervorauszahlung is null ? "" : $"Davon abweichend begründete Schätzung: {Ganz(s.Sondervorauszahlung.Value)} EUR. Begründung: {s.Abweichungsgrund} ") +
            $"Angemeldeter Gesamtbetrag in Zeile 9 / Kz 38: {Ganz(s.Sondervorauszahlung.Value)} EUR. Zeile 8 bleibt mangels Vorjahrestätigkeit leer. Grundlage der Schätzung: {s.BerechnungsNachweis}";
    }

    /// <summary>
    /// Counts begun calendar months within the required year: 2025 for a prior-year founding, 2026
    /// otherwise. Example: a start on 15 Mar with no end counts to 31 Dec, giving 12 − 3 + 1 = 10.
    /// </summary>
    private static int Taetigkeitsmonate(DfvFormularStand s)
    {
        int pflichtjahr = s.Berechnungsart == DfvBerechnungsart.GruendungImVorjahr ? 2025 : 2026;
        DateTime bis = s.TaetigkeitBis ?? new DateTime(pflichtjahr, 12, 31);
        if (s.TaetigkeitVon is null || s.TaetigkeitVon.Value.Year != pflichtjahr || bis.Year != pflichtjahr || bis < s.TaetigkeitVon.Value)
        {
            Melde(s, "Taetigkeitszeitraum", $"Für diesen Gründungsfall Beginn und gegebenenfalls Ende innerhalb {pflichtjahr} in zeitlicher Reihenfolge angeben. Ohne Enddatum gilt der 31.12.{pflichtjahr}.", sperrend: true);
            return 0;
        }
        return bis.Month - s.TaetigkeitVon.Value.Month + 1;
    }

    private static void FristBerechnen(DfvFormularStand s, bool quartal)
    {
        // Quarterly filers whose extension is already granted get no deadline at all.
        if (quartal && s.DauerfristBereitsGewaehrt) return;
        // ErsterZeitraum is a quarter from 1 to 4 for quarterly filers and a month from 1 to 12
        // otherwise.
        if (s.ErsterZeitraum < 1 || s.ErsterZeitraum > (quartal ? 4 : 12))
        {
            Melde(s, "ErsterZeitraum", quartal ? "Das erste begünstigte Quartal muss zwischen 1 und 4 liegen." : "Der erste begünstigte Monat muss zwischen 1 und 12 liegen.", sperrend: true);
            return;
        }
        // With an existing extension, the count starts at month 1, or at the start month of a 2026
        // founding. Otherwise quarter q maps to its last month q × 3, e.g. quarter 2 becomes month
        // 6.
        int erste = s.DauerfristBereitsGewaehrt
            ? (s.Berechnungsart == DfvBerechnungsart.GruendungImAnmeldungsjahr && s.TaetigkeitVon?.Year == 2026 ? s.TaetigkeitVon.Value.Month : 1)
            : (quartal ? s.ErsterZeitraum * 3 : s.ErsterZeitraum);
        // For a monthly 2026 founding without an existing extension, the first month must fall
        // between the start and end of the activity. The two checks below enforce this.
        if (!quartal && s.Berechnungsart == DfvBerechnungsart.GruendungImAnmeldungsjahr && s.TaetigkeitVon?.Year == 2026 && !s.DauerfristBereitsGewaehrt && erste < s.TaetigkeitVon.Value.Month)
        {
            Melde(s, "ErsterZeitraum", "Der erste begünstigte Voranmeldungsmonat liegt vor dem angegebenen Beginn der Tätigkeit.", sperrend: true); return;
        }
        if (!quartal && s.Berechnungsart == DfvBerechnungsart.GruendungImAnmeldungsjahr && s.TaetigkeitBis is { Year: 2026 } bis && !s.DauerfristBereitsGewaehrt && erste > bis.Month)
        {
            Melde(s, "ErsterZeitraum", "Der erste begünstigte Voranmeldungsmonat liegt nach dem angegebenen Ende der Tätigkeit.", sperrend: true); return;
        }
        // The deadline is the 10th of the month after the first period, e.g. first month 6 gives
        // 10 July 2026. AddMonths moves month 12 into January 2027, and the loop pushes a Saturday
        // or Sunday to the following Monday.
        DateTime regulaer = new DateTime(2026, erste, 10).AddMonths(1);
        while (regulaer.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) regulaer = regulaer.AddDays(1);
        s.RegulaereFrist = regulaer;
        Melde(s, "Frist", $"Reguläre Antrags-/Anmeldefrist: {regulaer:dd.MM.yyyy}. Berechnet ist die unverlängerte gesetzliche Frist unter Berücksichtigung von Wochenenden. Örtliche Feiertage und eine abweichende behördliche Festlegung gesondert prüfen.", false);
    }

    /// <summary>Liefert die sperrenden Fehler des Formularstands; für die Ausgabe werden zusätzlich
    /// die Pflichtangaben und Bestätigungen geprüft.</summary>
    public static IReadOnlyList<string> Pruefen(DfvFormularStand? stand, bool fuerAusgabe = false)
    {
        // Structural failures become a message instead of an exception, so the caller always
        // receives a list.
        if (stand is null) return ["Kein DFV-Formularstand vorhanden."];
        try { StrukturPruefen(stand); } catch (InvalidDataException exc) { return [exc.Message]; }
        // The recalculation runs on a JSON copy, so the caller's state, including its hints and
        // confirmation, stays untouched.
        var kopie = Kopie(stand);
        Neuberechnen(kopie);
        var fehler = kopie.Hinweise.Where(h => h.Sperrend).Select(h => h.Text).ToList();
        // If the stored derived values differ from the fresh ones, the stored state was edited
        // without recalculating.
        if (AbgeleiteteWerte(stand) != AbgeleiteteWerte(kopie))
            fehler.Add("Die gespeicherten Rechenwerte sind nicht aktuell. Neu berechnen, selbst prüfen und speichern.");
        // Output additionally requires the master data, both confirmations and, except for
        // quarterly filers, a proof text and a determined amount.
        if (fuerAusgabe)
        {
            if (stand.FirmaId <= 0) fehler.Add("Eine gültige Firma muss dem Formularstand zugeordnet sein.");
            Pflicht(stand.Finanzamt, "Finanzamt"); Pflicht(stand.Steuernummer, "Steuernummer"); Pflicht(stand.Unternehmer, "Unternehmer"); Pflicht(stand.Anschrift, "Anschrift"); Pflicht(stand.Pruefvermerk, "Prüfvermerk");
            if (!stand.QuellenVollstaendig) fehler.Add("Die Vollständigkeit der Berechnungsgrundlagen und Quellen wurde noch nicht bestätigt.");
            if (!stand.AngabenGeprueft) fehler.Add("Der vollständige Formularstand wurde noch nicht ausdrücklich selbst geprüft und bestätigt.");
            if (stand.Berechnungsart != DfvBerechnungsart.VierteljaehrlichOhneSondervorauszahlung)
            {
                Pflicht(stand.BerechnungsNachweis, "Nachweis der Vorjahresbeträge beziehungsweise der Gründungsprognose");
                if (stand.Sondervorauszahlung is null) fehler.Add("Die Sondervorauszahlung ist aus den vorhandenen Angaben noch nicht bestimmbar.");
            }
        }
        // Identical messages appear only once, in order of first occurrence.
        return fehler.Distinct(StringComparer.Ordinal).ToArray();

        // Local helper that appends to the captured fehler list; whitespace-only text counts as
        // missing.
        void Pflicht(string wert, string name) { if (string.IsNullOrWhiteSpace(wert)) fehler.Add(name + " fehlt."); }
    }

    public static string Serialisieren(DfvFormularStand stand) { ArgumentNullException.ThrowIfNull(stand); return JsonSerializer.Serialize(stand, JsonOptionen); }

    /// <summary>
    /// Throws InvalidDataException for empty input, a null result, malformed JSON and unsupported
    /// structure. JsonException is wrapped, so callers only need to handle one exception type.
    /// </summary>
    public static DfvFormularStand Deserialisieren(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("Der gespeicherte DFV-Formularstand ist leer.");
        DfvFormularStand s;
        try { s = JsonSerializer.Deserialize<DfvFormularStand>(json, JsonOptionen) ?? throw new InvalidDataException("Leerer DFV-Formularstand."); }
        catch (JsonException exc) { throw new InvalidDataException("Der gespeicherte DFV-Formularstand ist kein gültiger Datensatz.", exc); }
        StrukturPruefen(s);
        // The stored derived values are kept for comparison, but the hints are replaced by those
        // from the fresh recalculation.
        var vergleich = Kopie(s); Neuberechnen(vergleich); s.Hinweise = vergleich.Hinweise;
        if (AbgeleiteteWerte(s) != AbgeleiteteWerte(vergleich))
        {
            Melde(s, "Rechenwerte", "Die gespeicherten Rechenwerte sind veraltet. Originalwerte bleiben zur Nachprüfung erhalten; neu berechnen, selbst prüfen und speichern.", sperrend: true);
            s.AngabenGeprueft = false;
        }
        if (s.Hinweise.Any(h => h.Sperrend)) s.AngabenGeprueft = false;
        return s;
    }

    private static void StrukturPruefen(DfvFormularStand s)
    {
        // Schema, form version and year must all match exactly. Anything else is rejected rather
        // than migrated.
        if (s.SchemaVersion != 1 || s.FormularVersion != FormularVersion || s.Jahr != 2026)
            throw new InvalidDataException("Unbekannter DFV-Formularstand: Unterstützt werden Schema 1 und USt 1 H 2026.");
        // A null list or a null entry is rejected here, before the source check iterates over the
        // entries.
        if (s.Voranmeldungen is null || s.Voranmeldungen.Any(v => v is null)) throw new InvalidDataException("Die Voranmeldungsnachweise des DFV-Formularstands sind beschädigt.");
    }

    private static void EingabenPruefen(DfvFormularStand s)
    {
        if (!Enum.IsDefined(s.Berechnungsart) || !Enum.IsDefined(s.Quellart)) Melde(s, "Berechnungsart", "Unbekannte Berechnungsart oder Quellenart; keine Werte werden geraten.", true);
        // Null amounts are skipped; whether they are required is decided later by the calculation
        // branch.
        foreach (var (name, wert) in new[] { ("Verbleibende Vorauszahlungen 2025", s.VorjahrVerbleibendeVorauszahlungen), ("Angerechnete Sondervorauszahlung 2025", s.VorjahrAngerechneteSondervorauszahlung), ("Erwartete Vorauszahlungen 2026", s.ErwarteteVorauszahlungen), ("Abweichende Gründungsschätzung", s.AbweichendeGruendungsSondervorauszahlung) })
        {
            if (wert is null) continue;
            BetragPasst(s, wert.Value, name);
            // An amount that changes when rounded to cents has too many decimals. For example,
            // 12.345 becomes 12.35 and is reported, while 12.3 passes.
            if (decimal.Round(wert.Value, 2, MidpointRounding.AwayFromZero) != wert.Value) Melde(s, "Centbetrag", name + ": höchstens zwei Nachkommastellen verwenden; Originalwerte werden nicht still gerundet.", true);
        }
        // A null amount compares false, so only an entered negative value is reported.
        if (s.VorjahrAngerechneteSondervorauszahlung < 0) Melde(s, "Sonderanrechnung", "Die im Vorjahr angerechnete Sondervorauszahlung darf nicht negativ sein. Berichtigungen anhand der wirksamen Voranmeldungen klären.", true);
        if (s.AbweichendeGruendungsSondervorauszahlung is not null)
        {
            if (s.Berechnungsart != DfvBerechnungsart.GruendungImAnmeldungsjahr) Melde(s, "AbweichenderBetrag", "Ein abweichender Schätzbetrag ist nur bei Gründung im Anmeldungsjahr vorgesehen.", true);
            // Truncation must leave the value unchanged, so 150 passes and 150.50 is reported.
            if (s.AbweichendeGruendungsSondervorauszahlung < 0 || decimal.Truncate(s.AbweichendeGruendungsSondervorauszahlung.Value) != s.AbweichendeGruendungsSondervorauszahlung) Melde(s, "AbweichenderBetrag", "Die abweichende Sondervorauszahlung muss ein nicht negativer Betrag in ganzen EUR sein.", true);
            if (string.IsNullOrWhiteSpace(s.Abweichungsgrund)) Melde(s, "Abweichungsgrund", "Die Abweichung vom rechnerischen Monatsdurchschnitt benötigt eine eigene nachvollziehbare Begründung.", true);
        }
        // Ergaenzungsgrund 0 means "none". A value of 1 to 4 requires the text, and the text
        // requires a nonzero value; for example, 2 without text or 0 with text are both reported.
        if (s.Ergaenzungsgrund is < 0 or > 4 || (s.Ergaenzungsgrund != 0) != !string.IsNullOrWhiteSpace(s.ErgaenzendeAngaben))
            Melde(s, "ErgaenzendeAngaben", "Ergänzende Angaben benötigen gemeinsam eine amtliche Auswahl 1 bis 4 (Kz 500) und den Text der gesonderten Anlage.", true);
        // The flag and the explanation text must agree: both set or both empty.
        if (s.VerrechnungGewuenscht != !string.IsNullOrWhiteSpace(s.Verrechnungswunsch))
            Melde(s, "Verrechnung", "Ein Verrechnungswunsch benötigt sowohl die Auswahl in Zeile 10 als auch eine gesonderte Erläuterung.", true);
        if (s.Berechnungsart == DfvBerechnungsart.VierteljaehrlichOhneSondervorauszahlung && s.BerichtigteAnmeldung)
            Melde(s, "Quartalsberichtigung", "Für die vierteljährliche Dauerfristverlängerung wird keine Sondervorauszahlung angemeldet; die Kennzeichnung einer berichtigten Sonderanmeldung ist hier nicht anwendbar.", true);
        // An empty value is allowed. Otherwise the pattern demands DE, nine digits and optionally
        // a hyphen plus five digits.
        if (!string.IsNullOrEmpty(s.WirtschaftsId) && !Regex.IsMatch(s.WirtschaftsId, "^DE[0-9]{9}(-[0-9]{5})?$"))
            Melde(s, "WirtschaftsId", "Die Wirtschafts-Identifikationsnummer benötigt DE und neun Ziffern, optional einen Bindestrich und fünf Ziffern als Unterscheidungsmerkmal.", true);
        // Each text field carries its maximum length and whether line breaks are allowed.
        var textfelder = new[] { (Name: "Finanzamt", Wert: s.Finanzamt, max: 150, mehrzeilig: false), ("Steuernummer", s.Steuernummer, 30, false), ("Unternehmer", s.Unternehmer, 250, false), ("Anschrift", s.Anschrift, 600, true), ("Kontakt", s.Kontakt, 400, true), ("Wirtschafts-Identifikationsnummer", s.WirtschaftsId, 17, false), ("Berechnungsnachweis", s.BerechnungsNachweis, 12000, true), ("Abweichungsgrund", s.Abweichungsgrund, 12000, true), ("Verrechnungswunsch", s.Verrechnungswunsch, 12000, true), ("Ergänzende Angaben", s.ErgaenzendeAngaben, 12000, true), ("Prüfvermerk", s.Pruefvermerk, 12000, true) };
        for (int i = 0; i < textfelder.Length; i++)
        {
            var (name, wert, max, mehrzeilig) = textfelder[i];
            if (wert.Length > max) Melde(s, "Textlaenge", $"{name}: Die Angabe überschreitet die unterstützte Länge von {max} Zeichen.", true);
            // Single-line fields reject every control character. Multi-line fields allow tab, line
            // feed and carriage return only.
            if (wert.Any(c => char.IsControl(c) && (!mehrzeilig || (c is not '\t' and not '\n' and not '\r')))) Melde(s, "Steuerzeichen", name + ": Nicht unterstützte Steuerzeichen entfernen.", true);
        }
    }

    private static bool BetragPasst(DfvFormularStand s, decimal wert, string name)
    {
        // Uses the absolute value, so large negative amounts are caught as well.
        if (Math.Abs(wert) <= Hoechstbetrag) return true;
        Melde(s, "Betragsgroesse", name + ": Der Betrag überschreitet die unterstützte Grenze von 999.999.999.999 EUR.", true);
        return false;
    }
    private static void Normalisieren(DfvFormularStand s)
    {
        // Null becomes an empty string and surrounding whitespace is removed. Later checks rely on
        // no field being null.
        s.Finanzamt = (s.Finanzamt ?? "").Trim(); s.Steuernummer = (s.Steuernummer ?? "").Trim(); s.WirtschaftsId = (s.WirtschaftsId ?? "").Trim(); s.Unternehmer = (s.Unternehmer ?? "").Trim(); s.Anschrift = (s.Anschrift ?? "").Trim(); s.Kontakt = (s.Kontakt ?? "").Trim(); s.BerechnungsNachweis = (s.BerechnungsNachweis ?? "").Trim(); s.Abweichungsgrund = (s.Abweichungsgrund ?? "").Trim(); s.Verrechnungswunsch = (s.Verrechnungswunsch ?? "").Trim(); s.ErgaenzendeAngaben = (s.ErgaenzendeAngaben ?? "").Trim(); s.Pruefvermerk = (s.Pruefvermerk ?? "").Trim();
        // Time parts are dropped, so the date comparisons and month counts work on dates only.
        s.TaetigkeitVon = s.TaetigkeitVon?.Date; s.TaetigkeitBis = s.TaetigkeitBis?.Date;
    }
    /// <summary>
    /// Deep copy through a serialization round trip with the shared options.
    /// </summary>
    private static DfvFormularStand Kopie(DfvFormularStand s) => JsonSerializer.Deserialize<DfvFormularStand>(Serialisieren(s), JsonOptionen)!;
    /// <summary>
    /// The snapshot covers only the derived values. Input fields and hints are not part of it, so a
    /// different set of hints alone does not count as a change.
    /// </summary>
    private static string AbgeleiteteWerte(DfvFormularStand s) => JsonSerializer.Serialize(new { s.Taetigkeitsmonate, s.Berechnungsgrundlage, s.FormularZeile8, s.Sondervorauszahlung, s.RegulaereFrist, s.BerechnungErlaeuterung }, JsonOptionen);
    private static string Geld(decimal wert) => wert.ToString("N2", Deutsch); private static string Ganz(decimal wert) => wert.ToString("N0", Deutsch);
    /// <summary>
    /// Appends a hint; sperrend marks it as blocking for Pruefen and for the confirmation reset.
    /// </summary>
    private static void Melde(DfvFormularStand s, string code, string text, bool sperrend) => s.Hinweise.Add(new DfvHinweis { Code = code, Text = text, Sperrend = sperrend });
}
