/*
 * Builds a draft quarterly Union-OSS return for one company from its transactions, and checks
 * whether a stored return still matches a fresh build. Erstelle keeps only transactions for the
 * company and quarter and excludes those under review or not routed as OssUnion. It splits the
 * rest into sales and corrections and groups them into lines. Sales are grouped by country, record
 * type, rate and establishment data; corrections are grouped by country and origin quarter, with a
 * caller lookup for the amount already declared. Header totals are derived from the lines, and
 * BerechneHash fingerprints the header keys and sorted lines so that Vergleiche can rebuild and
 * compare both sides.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Aggregiert Transaktionen zu steuergruppierten Meldungszeilen (§18h Abs. 2 UStG,
/// Art. 44 EU-VO.282/2011) und berechnet die Meldung samt Ausschlüssen.
/// Rein, deterministisch, ohne Datenbankzugriff.
/// </summary>
public static class OssMeldungsAggregator
{
    /// <param name="bisherErklaert">
    /// Vom Aufrufer bereitgestellter Lookup (Land, Ursprungsquartal) → bereits
    /// erklärte Steuer; fehlende Einträge gelten als noch nicht erklärt.
    /// </param>
    /// <param name="erstelltVon">Anzeigename des auslösenden Nutzers; bleibt
    /// <c>null</c>, wenn der Aufruf nicht von einem Nutzerkontext ausgeht.</param>
    public static OssMeldungsErgebnis Erstelle(
        int firmaId,
        OssQuartal quartal,
        IEnumerable<OssTransaction> transaktionen,
        OssRegistration? registrierung,
        Func<string, OssQuartal, decimal?>? bisherErklaert = null,
        string? erstelltVon = null)
    {
        // A null sequence counts as empty and null elements are skipped; selection uses the
        // OssJahr/OssQuartal fields rather than any date, and the result is materialised so it is
        // enumerated once.
        var imQuartal = (transaktionen ?? Enumerable.Empty<OssTransaction>())
            .Where(t => t is not null && t.FirmaId == firmaId
                        && t.OssJahr == quartal.Jahr && t.OssQuartal == quartal.Quartal)
            .ToList();

        // Ausschlüsse mit stabilem Code.
        var ausgeschlossen = new List<OssAusgeschlosseneTransaktion>();
        var beruecksichtigt = new List<OssTransaction>();
        // Each transaction lands in exactly one list; the review check runs first, so a
        // transaction under review with a foreign route gets only the review code, and a null
        // route is excluded with an empty name in the reason text.
        foreach (var t in imQuartal)
        {
            if (string.Equals(t.Status, "Pruefung", StringComparison.OrdinalIgnoreCase))
                ausgeschlossen.Add(new OssAusgeschlosseneTransaktion
                {
                    TransaktionId = t.Id, BelegNummer = t.BelegNummer,
                    Code = "OSS_RETURN_TX_UNDER_REVIEW",
                    Grund = "Die Transaktion steht zur fachlichen Pruefung und geht nicht in die Meldung ein.",
                });
            else if (!string.Equals(t.Meldeweg, "OssUnion", StringComparison.OrdinalIgnoreCase))
                ausgeschlossen.Add(new OssAusgeschlosseneTransaktion
                {
                    TransaktionId = t.Id, BelegNummer = t.BelegNummer,
                    Code = "OSS_RETURN_TX_NOT_OSS",
                    Grund = "Meldeweg " + t.Meldeweg + " gehoert nicht in die Union-OSS-Meldung.",
                });
            else beruecksichtigt.Add(t);
        }

        // Berichtigungen leben nur auf Art-6-Zeilen:
        // Korrekturen gehen gruppiert nach Ursprungsquartal in DIESE Meldung ein.
        var umsaetze = beruecksichtigt.Where(t => !string.Equals(t.TransaktionsArt, "Correction",
            StringComparison.OrdinalIgnoreCase)).ToList();
        // Correction detection ignores case but not surrounding spaces.
        var berichtigungen = beruecksichtigt.Where(t => string.Equals(t.TransaktionsArt, "Correction",
            StringComparison.OrdinalIgnoreCase)).ToList();

        // Sales lines come before correction lines in the returned list; the hash sorts lines
        // itself, so this order does not affect it.
        var zeilen = new List<OssReturnLine>();
        zeilen.AddRange(UmsatzZeilen(firmaId, umsaetze));
        // Corrections lacking an origin year or quarter produce no line here, yet they are not in
        // the exclusion list and still count in TransaktionenAnzahl.
        zeilen.AddRange(BerichtigungsZeilen(firmaId, berichtigungen, bisherErklaert));

        // Lines are split again by Satzart so the base total takes only sales lines while the tax
        // total adds corrections, e.g. sales tax 190.00 plus a correction of -19.00 gives 171.00.
        var umsatzZeilen = zeilen.Where(z => z.Satzart != (int)OssSatzart.Berichtigung).ToList();
        var berichtigungsZeilen = zeilen.Where(z => z.Satzart == (int)OssSatzart.Berichtigung).ToList();

        // IstNullmeldung is true only when no line exists, for example when every transaction was
        // excluded; RegelVersion takes the first non-blank version in transaction order, falls
        // back to the version valid at the quarter end, and may stay null.
        var meldung = new OssReturn
        {
            FirmaId = firmaId,
            Verfahren = "OssUnion",
            Jahr = quartal.Jahr,
            Quartal = quartal.Quartal,
            RegistrierungId = registrierung?.Id,
            Status = "Entwurf",
            TransaktionenAnzahl = beruecksichtigt.Count,
            AusgeschlosseneTransaktionen = ausgeschlossen.Count,
            BemessungsgrundlageEur = Runde(umsatzZeilen.Sum(z => z.BemessungsgrundlageEur)),
            SteuerbetragEur = Runde(umsatzZeilen.Sum(z => z.SteuerbetragEur)
                                     + berichtigungsZeilen.Sum(z => z.SteuerbetragEur)),
            IstNullmeldung = zeilen.Count == 0,
            Abgabefrist = quartal.Abgabefrist,
            Zahlungsfrist = quartal.Zahlungsfrist,
            // Version mit der die Beträge bestimmt wurden; fehlt sie bei allen
            // berücksichtigten Transaktionen, gilt die im
            // Meldequartal gültige Version als Fallback.
            RegelVersion = beruecksichtigt.Select(t => t.RegelVersion)
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
                ?? TaxRuleVersion.GueltigAm(quartal.Ende)?.Code,
            ErstelltAm = DateTime.UtcNow,
            ErstelltVon = erstelltVon,
        };
        // The hash covers neither ErstelltAm, creator, status nor the counts, so two builds from
        // the same data yield the same hash despite different timestamps.
        meldung.BerechnungHash = BerechneHash(meldung, zeilen);

        return new OssMeldungsErgebnis { Meldung = meldung, Zeilen = zeilen, Ausgeschlossen = ausgeschlossen };
    }

    /// <summary>
    /// The departure country is part of the key only for goods from another member state, so other
    /// sales that differ only in departure country merge. Sums are rounded once per group, not per
    /// transaction: MeldeUst 1.004 and 1.003 give 2.007, rounded to 2.01. OrderBy is stable, so
    /// groups tied on country, type and rate keep their first-appearance order.
    /// </summary>
    private static IEnumerable<OssReturnLine> UmsatzZeilen(int firmaId, List<OssTransaction> umsaetze)
    {
        // Länder als BoP-Codes; das Abgangsland zählt nur bei Waren aus einem
        // anderen Mitgliedstaat, sonst bleibt es null.
        return umsaetze
            .GroupBy(t => new
            {
                Satzart = SatzartVon(t.TransaktionsArt),
                Land = BopCountryCode.FromIso(t.Verbrauchsland),
                Abgang = SatzartVon(t.TransaktionsArt) == OssSatzart.WarenAusAnderemMitgliedstaat
                    ? BopCountryCode.FromIso(t.Abgangsland)
                    : null,
                t.VatSatzart,
                t.VatSatz,
                t.ArtWarenlieferer,
                t.NiederlassungLand,
                t.NiederlassungUstId,
                t.NiederlassungSteuernummer,
            })
            // Ordinal statt kulturabhängig: eine Meldungszeile ist eine
            // Steuerbehörden-Zahl und darf nicht von der Anzeigesprache abhängen.
            .OrderBy(g => g.Key.Land, StringComparer.Ordinal).ThenBy(g => (int)g.Key.Satzart).ThenBy(g => g.Key.VatSatz)
            .Select(g => new OssReturnLine
            {
                FirmaId = firmaId,
                Satzart = (int)g.Key.Satzart,
                VerbrauchslandBop = g.Key.Land,
                AbgangslandBop = string.IsNullOrEmpty(g.Key.Abgang) ? null : g.Key.Abgang,
                VatSatzart = g.Key.VatSatzart,
                VatSatz = g.Key.VatSatz,
                BemessungsgrundlageEur = Runde(g.Sum(t => t.MeldeNetto)),
                SteuerbetragEur = Runde(g.Sum(t => t.MeldeUst)),
                TransaktionenAnzahl = g.Count(),
                ArtWarenlieferer = g.Key.ArtWarenlieferer,
                NiederlassungLandBop = g.Key.NiederlassungLand,
                UstIdNr = g.Key.NiederlassungUstId,
                Steuernummer = g.Key.NiederlassungSteuernummer,
            });
    }

    private static IEnumerable<OssReturnLine> BerichtigungsZeilen(
        int firmaId, List<OssTransaction> berichtigungen,
        Func<string, OssQuartal, decimal?>? bisherErklaert)
    {
        // Groups ignore the rate, which is why each correction line carries the fixed rate type
        // "Unknown" and rate 0.
        return berichtigungen
            .Where(t => t.UrsprungJahr.HasValue && t.UrsprungQuartal.HasValue)
            .GroupBy(t => new { Land = BopCountryCode.FromIso(t.Verbrauchsland), Jahr = t.UrsprungJahr!.Value, Quartal = t.UrsprungQuartal!.Value })
            .OrderBy(g => g.Key.Land, StringComparer.Ordinal).ThenBy(g => g.Key.Jahr).ThenBy(g => g.Key.Quartal)
            .Select(g =>
            {
                // The rounded tax sum is used both as the line amount and as the addend for the
                // corrected total.
                var brutto = Runde(g.Sum(t => t.MeldeUst));
                var ursprung = new OssQuartal(g.Key.Jahr, g.Key.Quartal);
                // The lookup runs once per group with the BoP code and origin quarter; with no
                // lookup or a null answer, both the prior and the corrected amounts stay null.
                var bisher = bisherErklaert?.Invoke(g.Key.Land, ursprung);
                // Example: 500.00 already declared plus a correction of -37.50 gives a corrected
                // amount of 462.50.
                return new OssReturnLine
                {
                    FirmaId = firmaId,
                    Satzart = (int)OssSatzart.Berichtigung,
                    VerbrauchslandBop = g.Key.Land,
                    VatSatzart = "Unknown",
                    VatSatz = 0m,
                    BemessungsgrundlageEur = Runde(g.Sum(t => t.MeldeNetto)),
                    SteuerbetragEur = brutto,
                    TransaktionenAnzahl = g.Count(),
                    UrsprungJahr = g.Key.Jahr,
                    UrsprungQuartal = g.Key.Quartal,
                    BisherErklaerterBetrag = bisher,
                    BerichtigterBetrag = bisher.HasValue ? Runde(bisher.Value + brutto) : null,
                };
            });
    }

    /// <summary>
    /// Matching is exact in case after trimming; null, blank or unknown values map to Unbekannt and
    /// still form sales lines of that type.
    /// </summary>
    public static OssSatzart SatzartVon(string? transaktionsArt) => (transaktionsArt ?? string.Empty).Trim() switch
    {
        "GoodsFromMemberStateOfIdentification" => OssSatzart.WarenAusInland,
        "GoodsFromOtherMemberState" => OssSatzart.WarenAusAnderemMitgliedstaat,
        "Service" => OssSatzart.DienstleistungenInland,
        "ServiceFromFixedEstablishment" => OssSatzart.DienstleistungenNiederlassung,
        "Correction" => OssSatzart.Berichtigung,
        _ => OssSatzart.Unbekannt,
    };

    /// <summary>
    /// Midpoints go away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where banker's
    /// rounding would give 2.34.
    /// </summary>
    private static decimal Runde(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Vergleicht eine gespeicherte Meldung mit der frisch aggregierten (gleicher
    /// fachlicher Stand ⇔ gleicher Berechnungs-Hash). Grundlage für die Warnung
    /// „Meldung nicht mehr aktuell".
    /// </summary>
    public static OssMeldungsAbgleich Vergleiche(
        OssReturn gespeichert,
        IReadOnlyList<OssReturnLine>? gespeicherteZeilen,
        OssMeldungsErgebnis frisch)
    {
        if (gespeichert == null) throw new ArgumentNullException(nameof(gespeichert));
        if (frisch == null) throw new ArgumentNullException(nameof(frisch));

        // Missing stored lines are treated as an empty set, which can only match a fresh build
        // that also has no lines.
        var zeilenGespeichert = gespeicherteZeilen ?? Array.Empty<OssReturnLine>();
        // Beide Hashes werden auf dieselbe Weise aus Meldung und Zeilen gebildet.
        var hashGespeichert = BerechneHash(gespeichert, zeilenGespeichert);
        // Both hashes are recomputed from fields instead of reading BerechnungHash, so a stale
        // stored hash value has no effect on the result.
        var hashAktuell = BerechneHash(frisch.Meldung, frisch.Zeilen);

        // The counts are not part of the hash and are compared separately: one extra excluded
        // transaction leaves every line unchanged but still makes IstAktuell false.
        return new OssMeldungsAbgleich
        {
            IstAktuell = string.Equals(hashGespeichert, hashAktuell, StringComparison.Ordinal)
                && gespeichert.TransaktionenAnzahl == frisch.Meldung.TransaktionenAnzahl
                && gespeichert.AusgeschlosseneTransaktionen == frisch.Ausgeschlossen.Count,
            UmsaetzeGespeichert = gespeichert.TransaktionenAnzahl,
            UmsaetzeAktuell = frisch.Meldung.TransaktionenAnzahl,
            SteuerGespeichert = gespeichert.SteuerbetragEur,
            SteuerAktuell = frisch.Meldung.SteuerbetragEur,
            AusgeschlossenGespeichert = gespeichert.AusgeschlosseneTransaktionen,
            AusgeschlossenAktuell = frisch.Ausgeschlossen.Count,
        };
    }

    /// <summary>
    /// Kanonischer SHA-256-Hash einer Meldung über alle fachlich relevanten Felder.
    /// Die Zeilen werden vorher sortiert; Trennzeichen ';'/'|' und fixe
    /// Dezimalformatierung sorgen für eindeutige Werte.
    /// </summary>
    public static string BerechneHash(OssReturn meldung, IReadOnlyList<OssReturnLine> zeilen)
    {
        // NIE ein leerer Wert STILL wegfallen: "x;;z" wäre sonst identisch zu "x;z",
        // also eine Kollision zwischen zwei fachlich verschiedenen Feldbelegungen.
        static string Betrag(decimal? wert) => wert?.ToString("0.00", CultureInfo.InvariantCulture) ?? "-";

        var sb = new StringBuilder();
        // Header fields are joined with '|' and the zero-line flag is written as "1" or "0".
        sb.Append(meldung.FirmaId).Append('|').Append(meldung.Verfahren).Append('|')
          .Append(meldung.Jahr).Append('|').Append(meldung.Quartal).Append('|')
          .Append(meldung.IstNullmeldung ? "1" : "0").Append('|');
        // Sorting on every key field makes the hash independent of the incoming line order; nulls
        // sort as "-" or 0 so they never throw and always order the same way.
        foreach (var z in zeilen
            .OrderBy(z => z.Satzart).ThenBy(z => z.VerbrauchslandBop, StringComparer.Ordinal)
            .ThenBy(z => Bestimmt(z.AbgangslandBop), StringComparer.Ordinal).ThenBy(z => z.VatSatz)
            .ThenBy(z => Bestimmt(z.VatSatzart), StringComparer.Ordinal)
            .ThenBy(z => z.UrsprungJahr ?? 0).ThenBy(z => z.UrsprungQuartal ?? 0)
            .ThenBy(z => z.ArtWarenlieferer ?? 0)
            .ThenBy(z => Bestimmt(z.NiederlassungLandBop), StringComparer.Ordinal)
            .ThenBy(z => Bestimmt(z.UstIdNr), StringComparer.Ordinal)
            .ThenBy(z => Bestimmt(z.Steuernummer), StringComparer.Ordinal))
        {
            // Amounts use "0.00" with the invariant culture, so 19 and 19.00 both become "19.00"
            // and the decimal separator never depends on the machine; fields end with ';' and each
            // line ends with '|'.
            sb.Append(z.Satzart).Append(';').Append(z.VerbrauchslandBop).Append(';')
              .Append(Bestimmt(z.AbgangslandBop)).Append(';').Append(z.VatSatzart).Append(';')
              .Append(z.VatSatz.ToString("0.00", CultureInfo.InvariantCulture)).Append(';')
              .Append(z.BemessungsgrundlageEur.ToString("0.00", CultureInfo.InvariantCulture)).Append(';')
              .Append(z.SteuerbetragEur.ToString("0.00", CultureInfo.InvariantCulture)).Append(';')
              .Append(z.UrsprungJahr?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(';')
              .Append(z.UrsprungQuartal?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(';')
              .Append(z.ArtWarenlieferer?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(';')
              .Append(Bestimmt(z.NiederlassungLandBop)).Append(';')
              .Append(Bestimmt(z.UstIdNr)).Append(';')
              .Append(Bestimmt(z.Steuernummer)).Append(';')
            // Betragsfelder werden NIE still übersprungen: ein fehlender Wert
            // erscheint als "-" und unterscheidet sich so von jedem gesetzten Wert.
            .Append(Betrag(z.BisherErklaerterBetrag)).Append(';')
              .Append(Betrag(z.BerichtigterBetrag)).Append('|');
        }

        using var sha = SHA256.Create();
        // The canonical text is hashed as UTF-8 bytes, so non-ASCII tax numbers or names hash the
        // same on every platform.
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new StringBuilder(hash.Length * 2);
        // Each of the 32 hash bytes becomes two lowercase hex digits, giving a 64-character string
        // that Vergleiche compares ordinally.
        foreach (var b in hash) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return hex.ToString();
    }

    // Leere oder nur aus Leerraum bestehende Werte werden als "-" dargestellt,
    // alle anderen getrimmt.
    internal static string Bestimmt(string? wert) => string.IsNullOrWhiteSpace(wert) ? "-" : wert.Trim();
}
