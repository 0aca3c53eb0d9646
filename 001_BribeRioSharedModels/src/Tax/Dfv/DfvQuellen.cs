/*
 * Copies one firm's stored 2025 UStVA records into a 2026 form state as hashed JSON snapshots,
 * then validates those entries and totals their amounts. VoranmeldungenUebernehmen replaces the
 * entry list and resets the review flags. Pruefen checks each entry's identity, text and snapshot
 * integrity, and for applicable calculation types it checks that every month of the 2025 activity
 * range is covered exactly once. Summen returns totals only when Pruefen reports no errors. Monate
 * maps a period to calendar months and is used both for preselection and for the coverage check.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BribeRio.SharedModels.Tax.Dfv;

/// <summary>Liest ausschließlich gespeicherte 2025er UStVA-Fassungen ohne sie zu verändern oder auszuwerten.</summary>
public static class DfvQuellen
{
    /// <summary>
    /// Symmetric bound for amounts accepted by BetragGueltig.
    /// </summary>
    private const decimal Grenze = 999999999999m;

    public static void VoranmeldungenUebernehmen(
        DfvFormularStand stand, IEnumerable<UStVAModel> quellen, int firmaId)
    {
        ArgumentNullException.ThrowIfNull(stand);
        ArgumentNullException.ThrowIfNull(quellen);
        // A non-positive firmaId, a state belonging to another firm, or a state year other than
        // 2026 aborts the import before anything is changed.
        if (firmaId <= 0 || stand.FirmaId != firmaId || stand.Jahr != 2026)
            throw new InvalidOperationException("Die Vorjahresquellen passen nicht zur aktiven Firma und Erklärung 2026.");

        // Null records and records of other firms or years are dropped silently. The 1000 limit
        // applies only after this filtering.
        var passende = quellen.Where(v => v is not null && v.FirmaId == firmaId && v.Jahr == 2025).ToList();
        if (passende.Count > 1000)
            throw new InvalidOperationException("Zu viele Vorjahresfassungen. Bitte die Quellen gezielt eingrenzen.");
        // The sort by Zeitraum, Periode and Id gives a stable order. The previous list is
        // discarded, so earlier manual amounts, Belegt flags and Nachweis texts are lost. New
        // entries carry no amounts and must be filled in by the user.
        stand.Voranmeldungen = passende
            .OrderBy(v => v.Zeitraum).ThenBy(v => v.Periode).ThenBy(v => v.Id)
            .Select(v =>
            {
                // Enums are cast to int so that ArchivPasst finds them as JSON numbers. Schema,
                // Art, Id, SpeicherVersion, FirmaId, Jahr, Periode, Zeitraum and Status are the
                // fields it reads back.
                var archivJson = JsonSerializer.Serialize(new
                {
                    Schema = 1, Art = "UStVA-Legacyhinweis",
                    v.Id, v.SpeicherVersion, v.FirmaId, v.Jahr, v.Periode, Zeitraum = (int)v.Zeitraum, Status = (int)v.Status,
                    v.FormularStandJson, v.Kz83_ZahlbareUSt, v.Kz81_StpflichtigeUmsaetze19,
                    v.Kz86_StpflichtigeUmsaetze7, v.Kz35_StpflichtigeUmsaetze0,
                    v.Kz41_InnergemeinschaftlicheLieferungen, v.Kz43_Ausfuhrlieferungen,
                    v.Kz83_UStAus19, v.Kz84_UStAus7, v.Kz66_VorsteuerRechnungen,
                    v.Kz67_VorsteuerEinfuhr, v.NichtSteuerbareUmsaetzeLeistungsortAusland
                });
                // Only submitted records with a valid period are preselected. NachweisId comes
                // from the property initializer as a new Guid.
                return new DfvVoranmeldungNachweis
                {
                    Jahr = v.Jahr, Periode = v.Periode, Zeitraum = v.Zeitraum,
                    QuellId = v.Id, QuellSpeicherVersion = v.SpeicherVersion, QuellFirmaId = v.FirmaId, QuellStatus = v.Status,
                    QuellstandJson = archivJson, QuellHash = Hash(archivJson),
                    Einbeziehen = v.Status == UStVAStatus.Eingereicht && Monate(v.Zeitraum, v.Periode).Length > 0,
                QuellHinweis = "Unveränderter BribeRio-Altstand 2025. Kz83 und tatsächlich angerechnete Kz39 anhand abgegebener Anmeldung/Bescheid selbst eintragen und belegen; alte Kopfkennzahlen sind keine verlässliche Berechnungsgrundlage."
                };
            })
            .ToList();
        // The overlap test checks the other entry's QuellStatus, not its Einbeziehen flag, so both
        // sides of an overlap are deselected. For example, submitted month 2 and submitted quarter
        // 1 both end up excluded, and so do two submitted versions of month 1.
        foreach (var q in stand.Voranmeldungen.Where(q => q.Einbeziehen))
        {
            if (stand.Voranmeldungen.Any(v => !ReferenceEquals(v, q) && v.QuellStatus == UStVAStatus.Eingereicht && Monate(q.Zeitraum, q.Periode).Intersect(Monate(v.Zeitraum, v.Periode)).Any()))
                q.Einbeziehen = false;
        }
        stand.Quellart = DfvQuellart.EinzelneVoranmeldungen;
        // Importing invalidates any earlier confirmation.
        stand.AngabenGeprueft = false;
        stand.QuellenVollstaendig = false;
    }

    /// <summary>
    /// Returns the error messages; an empty list means the state passed.
    /// </summary>
    public static IReadOnlyList<string> Pruefen(DfvFormularStand stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        var fehler = new List<string>();
        // A null or oversized list produces a single error and skips all further checks.
        if (stand.Voranmeldungen is null || stand.Voranmeldungen.Count > 1000)
        {
            fehler.Add("Vorjahresquellen fehlen oder überschreiten die zulässige Anzahl.");
            return fehler;
        }
        var ids = new HashSet<Guid>();
        foreach (var q in stand.Voranmeldungen)
        {
            if (q is null) { fehler.Add("Leerer Vorjahresnachweis ist ungültig."); continue; }
            if (q.NachweisId == Guid.Empty || !ids.Add(q.NachweisId)) fehler.Add("Vorjahresnachweise benötigen eine eindeutige Identität.");
            if (!TextGueltig(q.Nachweis) || !TextGueltig(q.QuellHinweis)) fehler.Add("Nachweis und Quellenhinweis dürfen jeweils höchstens 12000 Zeichen und keine ungültigen Steuerzeichen enthalten.");
            // An entry counts as linked to a stored record if any source field is set. Purely
            // manual entries, with all source fields empty or zero, skip the snapshot check.
            var robusterQuellnachweis = !string.IsNullOrEmpty(q.QuellstandJson) || !string.IsNullOrEmpty(q.QuellHash) || q.QuellId != 0 || q.QuellFirmaId != 0 || q.QuellSpeicherVersion != 0;
            if (robusterQuellnachweis && !ArchivPasst(q, stand.FirmaId)) fehler.Add($"Quellnachweis für Voranmeldung {q.QuellId} ist verändert, unvollständig oder gehört nicht zu Firma/Jahr/Periode.");
        }
        // For other source types, or for these two calculation types, only the per-entry errors
        // above are returned, with no coverage or amount checks.
        if (stand.Quellart != DfvQuellart.EinzelneVoranmeldungen || stand.Berechnungsart is (DfvBerechnungsart.GruendungImAnmeldungsjahr or DfvBerechnungsart.VierteljaehrlichOhneSondervorauszahlung))
            return fehler;
        // The default range is the whole year, months 1 to 12.
        var erster = 1; var letzter = 12;
        if (stand.Berechnungsart == DfvBerechnungsart.GruendungImVorjahr)
        {
            // Example: TaetigkeitVon 15 Apr 2025 and no TaetigkeitBis give erster 4 and letzter
            // 12.
            var ende = stand.TaetigkeitBis ?? new DateTime(2025, 12, 31);
            if (stand.TaetigkeitVon is not { Year: 2025 } von || ende.Year != 2025 || ende.Date < von.Date)
            {
                fehler.Add("Für die Vorjahresquellen ist ein gültiger Tätigkeitszeitraum in 2025 erforderlich.");
                return fehler;
            }
            erster = von.Month; letzter = ende.Month;
        }
        // Indexed by month 1 to 12; index 0 stays unused.
        var monatAnzahl = new int[13];
        var verwendet = new HashSet<int>();
        // The null-conditional skips null entries, which the first loop has already reported.
        foreach (var q in stand.Voranmeldungen.Where(q => q?.Einbeziehen == true))
        {
            var prefix = $"Nachweis {q.Periode}/{q.Jahr} ({q.Zeitraum})";
            if (q.Jahr != 2025) { fehler.Add(prefix + ": Es werden ausschließlich Voranmeldungen 2025 verwendet."); continue; }
            var monate = Monate(q.Zeitraum, q.Periode);
            if (monate.Length == 0) { fehler.Add(prefix + ": Ungültige Periode."); continue; }
            if (!monate.Any(m => m >= erster && m <= letzter)) fehler.Add(prefix + ": Zeitraum liegt außerhalb der Tätigkeit 2025.");
            // Only months inside the range are counted. A quarter that partly overlaps still adds
            // its in-range months.
            foreach (var m in monate.Where(m => m >= erster && m <= letzter)) monatAnzahl[m]++;
            // Manual entries with QuellId 0 are exempt from the duplicate check and the draft
            // check.
            if (q.QuellId != 0 && !verwendet.Add(q.QuellId)) fehler.Add(prefix + ": Derselbe gespeicherte Quelldatensatz ist mehrfach ausgewählt.");
            if (q.QuellId != 0 && q.QuellStatus != UStVAStatus.Eingereicht) fehler.Add(prefix + ": Ein Entwurf ist kein abgegebener Voranmeldungsnachweis.");
            if (!q.Belegt || string.IsNullOrWhiteSpace(q.Nachweis)) fehler.Add(prefix + ": Beträge müssen anhand der wirksamen abgegebenen Anmeldung oder Festsetzung belegt und bestätigt sein.");
            // An amount must be non-null, within ±Grenze and have at most two decimals. For
            // example, 12.345 fails and 0 passes; Kz39 must also be non-negative.
            if (!BetragGueltig(q.VerbleibendeVorauszahlung)) fehler.Add(prefix + ": Verbleibende Vorauszahlung (Kz83) als begrenzten Centbetrag angeben, auch Null ausdrücklich.");
            if (!BetragGueltig(q.AngerechneteSondervorauszahlung, true)) fehler.Add(prefix + ": Tatsächlich angerechnete Sondervorauszahlung (Kz39) als nicht negativen Centbetrag angeben, auch Null ausdrücklich.");
        }
        // Example: quarter 1 plus month 2 counts month 2 twice and reports it as "mehrfach", while
        // a missing month reports "nicht".
        for (var m = erster; m <= letzter; m++)
            if (monatAnzahl[m] != 1) fehler.Add($"Monat {m:00}/2025 ist {(monatAnzahl[m] == 0 ? "nicht" : "mehrfach")} durch ausgewählte Voranmeldungen abgedeckt.");
        // Distinct collapses identical messages, such as the identity error raised for several
        // entries.
        return fehler.Distinct().ToArray();
    }

    public static (decimal? VerbleibendeVorauszahlungen, decimal? AngerechneteSondervorauszahlung) Summen(DfvFormularStand stand)
    {
        // These are the same conditions under which Pruefen checks amounts. The ?? 0m fallback
        // below therefore never replaces a missing amount on an included entry.
        if (Pruefen(stand).Count > 0 || stand.Quellart != DfvQuellart.EinzelneVoranmeldungen || stand.Berechnungsart is (DfvBerechnungsart.GruendungImAnmeldungsjahr or DfvBerechnungsart.VierteljaehrlichOhneSondervorauszahlung))
            return (null, null);
        var quellen = stand.Voranmeldungen.Where(q => q.Einbeziehen).ToArray();
        return (quellen.Sum(q => q.VerbleibendeVorauszahlung ?? 0m), quellen.Sum(q => q.AngerechneteSondervorauszahlung ?? 0m));
    }

    /// <summary>
    /// Null passes. CR, LF and Tab are allowed, and every other control character fails.
    /// </summary>
    private static bool TextGueltig(string? text) => text is null || (text.Length <= 12000 && !text.Any(c => char.IsControl(c) && c is not ('\r' or '\n' or '\t')));

    private static bool BetragGueltig(decimal? wert, bool nichtNegativ = false) => wert is not null && wert >= -Grenze && wert <= Grenze && (!nichtNegativ || wert >= 0) && wert == decimal.Round(wert.Value, 2);

    /// <summary>
    /// Example: Vierteljaehrlich period 2 gives Range(4, 3), which is months 4, 5 and 6. An
    /// out-of-range period gives an empty array.
    /// </summary>
    private static int[] Monate(UStVAZeitraum art, int periode) => art switch
    {
        UStVAZeitraum.Monatlich when periode is >= 1 and <= 12 => [periode],
        UStVAZeitraum.Vierteljaehrlich when periode is >= 1 and <= 4 => Enumerable.Range((periode - 1) * 3 + 1, 3).ToArray(),
        _ => []
    };

    /// <summary>
    /// Produces uppercase hex. ArchivPasst compares it with an ordinal string comparison, so the
    /// case must match.
    /// </summary>
    private static string Hash(string json) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));

    private static bool ArchivPasst(DfvVoranmeldungNachweis q, int firmaId)
    {
        // Cheap header and size checks and the hash comparison run before any JSON parsing.
        if (firmaId <= 0 || q.QuellId <= 0 || q.QuellFirmaId != firmaId || q.QuellSpeicherVersion < 0 || q.Jahr != 2025 || q.QuellstandJson is null || q.QuellstandJson.Length > 10_000_000 || q.QuellHash != Hash(q.QuellstandJson)) return false;
        try
        {
            using var json = JsonDocument.Parse(q.QuellstandJson);
            var root = json.RootElement;
            // A value matches only if it is a JSON number that fits in an int and equals the
            // expected value; a string "1" fails.
            bool Zahl(string key, int erwartung) => root.TryGetProperty(key, out var wert) && wert.ValueKind == JsonValueKind.Number && wert.TryGetInt32(out var n) && n == erwartung;
            // A missing Art throws KeyNotFoundException and a non-string Art throws
            // InvalidOperationException. Both are caught below and turn into false.
            return Zahl("Schema", 1) && root.GetProperty("Art").GetString() == "UStVA-Legacyhinweis" && Zahl("Id", q.QuellId) && Zahl("SpeicherVersion", q.QuellSpeicherVersion) && Zahl("FirmaId", firmaId) && Zahl("Jahr", 2025) && Zahl("Periode", q.Periode) && Zahl("Zeitraum", (int)q.Zeitraum) && Zahl("Status", (int)q.QuellStatus);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return false; }
    }
}
