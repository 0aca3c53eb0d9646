/*
 * Turns an outgoing OSS union return and its lines into a comma-separated BOP file, or into a list
 * of error findings and no file at all. Exportiere first runs ExportValidierung, which lazily
 * yields findings about control characters, status, rule and CSV version, identification numbers,
 * row count and per-line fields. A single error stops the export. Otherwise the lines are sorted,
 * a record type 1 header is written whenever the consumption country changes, and each line is
 * rendered by its record-type builder through Feld, Satz and Betrag. The finished text is returned
 * both as a string and as UTF-8 bytes without BOM, together with a SHA-256 hash of those same
 * bytes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Exporter fuer das BOP-CSV-Schema 2.0 (<c>#v2.0</c>) der Union-Sonderregelung
/// (<see cref="SpecialVatScheme.OssUnion"/>).
/// </summary>
/// <remarks>
/// <para>
/// <b>Der Exporter ist eine Fach-Komponente. Die Aufrufer-Berechtigung wird anderswo geprueft
/// (<see cref="OssPermissions"/>), nicht hier: diese Klasse kennt weder den Benutzer noch einen
/// Arbeitsablauf. Sie prueft allein, ob Meldung und Zeilen vollstaendig und exportierbar sind.</b>
/// </para>
/// <para>
/// Befunde liefert <see cref="OssBopExportErgebnis.Befunde"/>; bei Fehlern wird keine Datei erzeugt —
/// es gibt keine halbgueltige Teildatei.
/// </para>
/// </remarks>
public sealed class OssBopCsvV20Exporter : IOssBopExporter
{
    /// <summary>
    /// Kennzeichen, ob das Layout amtlich abgeglichen ist; wird in jedes Exportergebnis uebernommen.
    /// </summary>
    public const bool LayoutBestaetigt = true;

    /// <summary>
    /// Written alone as the first line of every file, and not counted in Datenzeilen or against
    /// MaxDatenzeilen.
    /// </summary>
    public const string Versionskennung = "#v2.0";

    /// <summary>Komma als Feldtrenner. Ohne Leerzeichen dazwischen.</summary>
    public const char Trenner = ',';

    /// <summary>
    /// Hoechstzahl der Datenzeilen je Datei, einschliesslich der Satzart-1-Zeilen.
    /// </summary>
    public const int MaxDatenzeilen = 6000;

    /// <summary>
    /// Every line ends with CR LF, the last one included, so a file with n data rows has n+1 line
    /// terminators counting the version line.
    /// </summary>
    public const string Zeilenende = "\r\n";

    /// <summary>UTF-8 ohne BOM.</summary>
    public static readonly Encoding Zeichensatz = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    public const string ZeichensatzName = "UTF-8 (ohne BOM)";

    /// <summary>
    /// The invariant culture makes decimals print with a point, so a formatted number never
    /// contains the comma used as the field separator.
    /// </summary>
    private static readonly CultureInfo Zahlen = CultureInfo.InvariantCulture;

    /// <summary>
    /// Compared against OssReturn.CsvVersion during validation, and copied into every export
    /// result, whether it succeeds or fails.
    /// </summary>
    public string SchemaVersion => "2.0";

    /// <summary>
    /// Gueltig ab 1. Juli 2021.
    /// </summary>
    public DateTime ValidFrom => new(2021, 7, 1);

    /// <summary>
    /// With no end date the exporter stays valid from ValidFrom onward without an upper bound.
    /// </summary>
    public DateTime? ValidUntil => null;

    public SpecialVatScheme Scheme => SpecialVatScheme.OssUnion;

    /// <summary>
    /// Compares calendar dates only, so any time of day on the first valid day counts.
    /// </summary>
    public bool IstGueltigAm(DateTime stichtag)
        => stichtag.Date >= ValidFrom.Date && (ValidUntil is null || stichtag.Date <= ValidUntil.Value.Date);

    public OssBopExportErgebnis Exportiere(
        OssReturn meldung, IReadOnlyList<OssReturnLine> zeilen, OssBopExportKontext kontext)
    {
        // Only the return is mandatory. A null context becomes a default instance and null lines
        // become an empty array, so validation runs instead of throwing.
        if (meldung is null) throw new ArgumentNullException(nameof(meldung));
        kontext ??= new OssBopExportKontext();
        zeilen ??= Array.Empty<OssReturnLine>();

        // Copying the lazy iterator into a list runs every check exactly once. It also keeps all
        // findings for the caller, not just the first error.
        var befunde = new List<OssPruefBefund>(ExportValidierung(meldung, zeilen, kontext));
        // Every finding in this class is built by Fehler with error severity. Any finding
        // therefore blocks the file, and a successful result carries an empty Befunde list.
        if (befunde.Any(b => b.Schwere == OssPruefSchwere.Fehler))
        {
            // Fail closed: lieber keine Datei als eine halbgueltige.
            return new OssBopExportErgebnis
            {
                Erfolgreich = false, SchemaVersion = SchemaVersion, Befunde = befunde,
                LayoutAmtlichGeprueft = LayoutBestaetigt, LayoutHinweis = LayoutHinweisText()
            };
        }

        // Rows are built in memory first, so the caller gets nothing until the whole file is
        // complete.
        var sb = new StringBuilder();
        // Counts the type 1 headers plus the data rows, but not the version line. This matches the
        // total that the row-limit check computed: three lines in two countries give 2 + 3 = 5.
        var datenzeilen = 0;

        // The version tag is written even when there are no lines, so an empty but valid return
        // yields only this line and Datenzeilen 0.
        sb.Append(Versionskennung).Append(Zeilenende);

        // Nach BOP-ISO-Code gruppiert: je Verbrauchsmitgliedstaat zuerst Satzart 1,
        // dann deren Umsaetze.
        var gruppiert = zeilen
            .OrderBy(z => z.VerbrauchslandBop, StringComparer.Ordinal)
            .ThenBy(z => z.Satzart)
            .ThenBy(z => z.AbgangslandBop ?? string.Empty, StringComparer.Ordinal)
            // Standardsatz vor ermaessigten Saetzen, innerhalb davon absteigend nach Satz.
            .ThenBy(z => Rangfolge(z.VatSatzart)).ThenByDescending(z => z.VatSatz)
            .ThenBy(z => z.UrsprungJahr ?? 0).ThenBy(z => z.UrsprungQuartal ?? 0)
            .ToList();

        // The sort above uses ordinal order on the same country key, so each consumption country
        // forms one block and gets exactly one type 1 row. The variable starts as null, so the
        // first line always writes a header. Within a block the order is: record type, then
        // dispatch country, then the standard rate before the others with higher rates first. For
        // example, Standard 21, Reduced 5 and SuperReduced 10 come out as 21, 10, 5.
        string? letztesLand = null;
        foreach (var z in gruppiert)
        {
            if (!string.Equals(letztesLand, z.VerbrauchslandBop, StringComparison.Ordinal))
            {
                // The header row has two fields: the literal 1 and the consumption country code.
                sb.Append(SatzLandDesVerbrauchs(z.VerbrauchslandBop)).Append(Zeilenende);
                datenzeilen++;
                letztesLand = z.VerbrauchslandBop;
            }

            // Before this point, validation has already rejected record types 0 and 1 and values
            // not defined in OssSatzart.
            sb.Append(Datenzeile(z, kontext)).Append(Zeilenende);
            datenzeilen++;
        }

        // The bytes and the hash both come from this one string, so the hash matches CsvBytes byte
        // for byte.
        var csv = sb.ToString();
        return new OssBopExportErgebnis
        {
            Csv = csv,
            CsvBytes = Zeichensatz.GetBytes(csv),
            Kodierung = ZeichensatzName,
            Erfolgreich = true, SchemaVersion = SchemaVersion,
            Datenzeilen = datenzeilen, DateiHash = Hash(csv), Befunde = befunde,
            LayoutAmtlichGeprueft = LayoutBestaetigt, LayoutHinweis = LayoutHinweisText()
        };
    }

    // ------------------------------------------------------------------ Satzarten

    private static string SatzLandDesVerbrauchs(string landBop)
        => string.Join(Trenner, Feld("1"), Feld(landBop));

    /// <summary>
    /// Types 2 and 3 share one layout and differ only in the leading field. Any other unhandled
    /// value throws InvalidOperationException, which leaves Exportiere as an exception rather than
    /// as a finding.
    /// </summary>
    private string Datenzeile(OssReturnLine z, OssBopExportKontext kontext)
    {
        return z.Satzart switch
        {
            2 => SatzUmsatz(z, 2),
            3 => SatzUmsatz(z, 3),
            4 => SatzFesteNiederlassung(z, kontext),
            5 => SatzWarenAusAnderemMitgliedstaat(z, kontext),
            6 => SatzBerichtigung(z),
            _ => throw new InvalidOperationException($"Satzart {z.Satzart} ist nicht exportierbar.")
        };
    }

    /// <summary>
    /// Field order: type 4, consumption country, establishment country, VAT ID, tax number, rate
    /// type, rate, taxable amount, tax amount.
    /// </summary>
    private static string SatzFesteNiederlassung(OssReturnLine z, OssBopExportKontext kontext)
    {
        // The establishment country is the key used to fall back to the own registration stored in
        // the context.
        var (ustIdNr, steuernummer) = Kennnummern(z, z.NiederlassungLandBop, kontext);

        return string.Join(Trenner,
            Feld("4"),
            Feld(z.VerbrauchslandBop),
            Feld(z.NiederlassungLandBop ?? string.Empty),
            Feld(ustIdNr), Feld(steuernummer),
            Feld(SteuersatzTyp(z.VatSatzart)), Feld(Satz(z.VatSatz)),
            Feld(Betrag(z.BemessungsgrundlageEur)),
            Feld(Betrag(z.SteuerbetragEur)));
    }

    /// <summary>
    /// Kennnummern-Anker: das Schema erlaubt genau eine von beiden Nummern. Traegt die Zeile
    /// keine Nummer, wird die eigene Registrierung fuer das Land aus dem Kontext verwendet.
    /// </summary>
    private static (string UstIdNr, string Steuernummer) Kennnummern(
        OssReturnLine z, string? land, OssBopExportKontext kontext)
    {
        // Trimming makes a value of only spaces count as absent, the same way PruefeKennnummern
        // treats it.
        string ust = (z.UstIdNr ?? string.Empty).Trim();
        string steuer = (z.Steuernummer ?? string.Empty).Trim();

        // The fallback applies only when the line carries neither number. A number taken from the
        // context always lands in the VAT ID field, never in the tax number field.
        if (ust.Length == 0 && steuer.Length == 0 && !string.IsNullOrEmpty(land)
            && kontext.RegistrierungJeAbgangsland != null
            && kontext.RegistrierungJeAbgangsland.TryGetValue(land, out var eigene)
            && !string.IsNullOrWhiteSpace(eigene))
        {
            ust = eigene.Trim();
        }

        // Sind beide gefuellt, gewinnt die USt-IdNr.: das Schema erlaubt genau eine von beiden.
        return ust.Length > 0 ? (ust, string.Empty) : (string.Empty, steuer);
    }

    /// <summary>
    /// Example: type 2, Standard, rate 19, base 100, tax 19 renders as 2, the country code,
    /// STANDARD, 19.00, 100.00, 19.00, joined by commas.
    /// </summary>
    private static string SatzUmsatz(OssReturnLine z, int satzart)
        => string.Join(Trenner,
            Feld(satzart.ToString(Zahlen)), Feld(z.VerbrauchslandBop),
            Feld(SteuersatzTyp(z.VatSatzart)), Feld(Satz(z.VatSatz)),
            Feld(Betrag(z.BemessungsgrundlageEur)),
            Feld(Betrag(z.SteuerbetragEur)));

    /// <summary>
    /// For supplier kind 2, validation skips the ID check. If the line has no number and there is
    /// no registration, both ID fields are written empty.
    /// </summary>
    private static string SatzWarenAusAnderemMitgliedstaat(OssReturnLine z, OssBopExportKontext kontext)
    {
        var abgangsland = z.AbgangslandBop ?? string.Empty;
        var (ustIdNr, steuern) = Kennnummern(z, abgangsland, kontext);
        // Exportiere renders only after validation has rejected a missing or out-of-range supplier
        // kind. This throw therefore guards the layout rather than normal input.
        int artWarenlieferer = z.ArtWarenlieferer is >= 1 and <= 2
            ? z.ArtWarenlieferer.Value
            : throw new InvalidOperationException(
                "OSS_EXPORT_MISSING_SUPPLIER_KIND: Satzart 5 ohne \"Art des Warenlieferers\". Der Wert wird nicht ergaenzt.");

        // Field order: type 5, consumption country, supplier kind, dispatch country, VAT ID, tax
        // number, rate type, rate, base, tax.
        return string.Join(Trenner,
            Feld("5"), Feld(z.VerbrauchslandBop), Feld(artWarenlieferer.ToString(Zahlen)),
            Feld(abgangsland), Feld(ustIdNr), Feld(steuern),
            Feld(SteuersatzTyp(z.VatSatzart)), Feld(Satz(z.VatSatz)),
            Feld(Betrag(z.BemessungsgrundlageEur)),
            Feld(Betrag(z.SteuerbetragEur)));
    }

    /// <summary>
    /// Correction rows carry no rate fields. Null amounts would print as 0.00, but validation
    /// rejects null amounts and missing periods, so these fallbacks never reach an exported file.
    /// </summary>
    private static string SatzBerichtigung(OssReturnLine z)
        => string.Join(Trenner,
            Feld("6"), Feld(z.VerbrauchslandBop),
            Feld(z.UrsprungJahr?.ToString(Zahlen) ?? string.Empty),
            Feld(z.UrsprungQuartal?.ToString(Zahlen) ?? string.Empty),
            Feld(Betrag(z.BisherErklaerterBetrag ?? 0)),
            Feld(Betrag(z.BerichtigterBetrag ?? 0)));

    // ------------------------------------------------------------------ Werte

    /// <summary>
    /// Steuersatztyp im Schema-Vokabular: Normalsatz als <c>STANDARD</c>, ermaessigter,
    /// stark ermaessigter und Parking-Satz als <c>REDUCED</c>; alles andere ist leer.
    /// </summary>
    public static string SteuersatzTyp(string vatSatzart)
        => (vatSatzart ?? string.Empty).Trim() switch
        {
            "Standard" => "STANDARD",
            "Reduced" => "REDUCED",
            "SuperReduced" => "REDUCED",
            "Parking" => "REDUCED",
            _ => string.Empty,
        };

    /// <summary>
    /// Same format as Betrag. Validation allows at most two decimals, so formatting never has to
    /// round: 7.5 becomes "7.50" and 19 becomes "19.00".
    /// </summary>
    public static string Satz(decimal wert) => wert.ToString("0.00", Zahlen);
    /// <summary>
    /// Negative values keep their minus sign, so -12.5 becomes "-12.50". Validation allows negative
    /// amounts as long as their absolute value stays below ten billion.
    /// </summary>
    public static string Betrag(decimal wert) => wert.ToString("0.00", Zahlen);

    /// <summary>
    /// Setzt einen Wert in Anfuehrungszeichen, wenn er den Trenner oder ein Anfuehrungszeichen
    /// enthaelt. Zeilenumbrueche werden nicht maskiert, sondern vom Export zurueckgewiesen.
    /// </summary>
    public static string Feld(string wert)
    {
        // Null becomes an empty field.
        var w = wert ?? string.Empty;
        // Values without a comma or quote pass unchanged, which covers every number formatted with
        // the invariant culture.
        if (w.IndexOf(Trenner) < 0 && w.IndexOf('"') < 0) return w;
        // Embedded quotes are doubled and the whole value is wrapped in quotes, so a"b,c becomes
        // "a""b,c".
        return "\"" + w.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Zeilenvorschub in einem Feldwert waere unsichtbar: er verschoebe die Datensatzgrenzen.
    /// </summary>
    public static bool HatUnzulaessigeZeichen(string? wert)
        => !string.IsNullOrEmpty(wert) && wert.Any(c => c is '\r' or '\n' or '\0' || char.IsControl(c));

    /// <summary>
    /// This empty text is copied into LayoutHinweis of every result, both on success and on
    /// failure.
    /// </summary>
    private static string LayoutHinweisText()
        => string.Empty;

    // ------------------------------------------------------------------ Validierung

    private IEnumerable<OssPruefBefund> ExportValidierung(
        OssReturn meldung, IReadOnlyList<OssReturnLine> zeilen, OssBopExportKontext kontext)
    {
        // Only the values listed by Textfelder are checked for control characters. Numbers are
        // formatted by this class and cannot contain any.
        foreach (var (feld, wert) in Textfelder(meldung, zeilen, kontext))
        {
            if (HatUnzulaessigeZeichen(wert))
            {
                // Each affected field yields its own finding, so one bad line can produce several.
                yield return Fehler("OSS_EXPORT_FIELD_LINEBREAK",
                    $"Das Feld \"{feld}\" enthaelt einen Zeilenumbruch oder ein Steuerzeichen. Solche Zeichen werden nicht maskiert, sondern zurueckgewiesen: sie wuerden die Datensatzgrenzen verschieben.");
            }
        }

        // A null or blank status becomes empty and appears as "unbekannt" in the message.
        var status = (meldung.Status ?? string.Empty).Trim();
        // Matching is case-insensitive on the trimmed text, so " freigegeben " counts as released.
        // The later states Exportiert, Uebermittelt and Bezahlt also allow a new file.
        var exportierbar = status.Equals("Freigegeben", StringComparison.OrdinalIgnoreCase)
                           || status.Equals("Exportiert", StringComparison.OrdinalIgnoreCase)
                           || status.Equals("Uebermittelt", StringComparison.OrdinalIgnoreCase)
                           || status.Equals("Bezahlt", StringComparison.OrdinalIgnoreCase);
        if (!exportierbar)
        {
            yield return Fehler("OSS_EXPORT_NOT_RELEASED",
                $"Die Meldung steht im Status \"{(status.Length == 0 ? "unbekannt" : status)}\" und ist nicht freigegeben. Eine amtliche Datei entsteht erst nach der Freigabe -- sie unterscheidet sich sonst in nichts von der endgueltigen.");
        }

        // Any excluded transaction blocks the file, no matter how many lines the return has.
        if (meldung.AusgeschlosseneTransaktionen > 0)
        {
            yield return Fehler("OSS_EXPORT_TRANSACTIONS_UNDER_REVIEW",
                $"{meldung.AusgeschlosseneTransaktionen} Umsaetze stehen zur fachlichen " +
                "Pruefung und sind nicht in dieser Meldung enthalten. Die Meldung waere unvollstaendig.");
        }

        // A blank version and an unknown version produce different codes. The lookup among known
        // codes ignores letter case.
        if (string.IsNullOrWhiteSpace(meldung.RegelVersion))
        {
            yield return Fehler("OSS_EXPORT_NO_RULE_VERSION",
                "Die Meldung traegt keine Regelversion. Ohne sie ist der zugrunde liegende Rechtsstand nicht rekonstruierbar.");
        }
        else if (!TaxRuleVersion.Alle.Any(v => string.Equals(v.Code, meldung.RegelVersion, StringComparison.OrdinalIgnoreCase)))
        {
            yield return Fehler("OSS_EXPORT_UNKNOWN_RULE_VERSION",
                $"Die Regelversion \"{meldung.RegelVersion}\" ist unbekannt. Sie wird nicht stillschweigend durch die aktuelle ersetzt.");
        }

        // Exakter Vergleich: ein "2.0-rc1" darf nicht als Schema 2.0 durchgehen.
        if (!string.IsNullOrWhiteSpace(meldung.CsvVersion)
            && !string.Equals(meldung.CsvVersion, SchemaVersion, StringComparison.OrdinalIgnoreCase))
        {
            // Only checked when the return names a CSV version, so a blank value passes. Any other
            // value must equal "2.0" apart from letter case, so "2.0-rc1" fails.
            yield return Fehler("OSS_EXPORT_VERSION_MISMATCH",
                $"Die Meldung wurde fuer CSV-Version {meldung.CsvVersion} erstellt, dieser " +
                $"Exporter liefert {SchemaVersion}.");
        }

        // The taxable person's VAT ID is read from the context, not from the return.
        if (string.IsNullOrWhiteSpace(kontext.UstIdNr))
            yield return Fehler("OSS_EXPORT_NO_VATID", "Ohne USt-IdNr. des Steuerpflichtigen kann keine BOP-Datei erzeugt werden.");

        // Only the quarter of the return is checked here; its year is not.
        if (meldung.Quartal is < 1 or > 4)
            yield return Fehler("OSS_EXPORT_BAD_QUARTER", $"Quartal {meldung.Quartal} ist ungueltig.");

        // The ordinal distinct count equals the number of type 1 headers Exportiere will write,
        // because the grouping uses the same comparer.
        var verbrauchslaender = zeilen.Select(z => z.VerbrauchslandBop).Distinct(StringComparer.Ordinal).Count();
        int datenzeilen = zeilen.Count;

        // Die Satzart-1-Zeilen zaehlen mit.
        var gesamt = datenzeilen + verbrauchslaender;
        // With a limit of 6000, 5990 lines across 11 countries give 6001 and fail, while 5989
        // lines give exactly 6000 and pass.
        if (gesamt > MaxDatenzeilen)
        {
            yield return Fehler("OSS_EXPORT_TOO_MANY_ROWS",
                $"Die Datei haette {gesamt} Datenzeilen (inklusive {verbrauchslaender} Satzart-1-Zeilen). " +
                $"Zulaessig sind {MaxDatenzeilen}.");
        }

        // Every line is checked and every problem reported. Only an unusable record type cuts the
        // checks for a line short.
        foreach (var z in zeilen)
        {
            // The country is checked even for lines whose record type is rejected just below.
            if (!BopCountryCode.IstZulaessig(z.VerbrauchslandBop))
                yield return Fehler("OSS_EXPORT_INVALID_COUNTRY", $"\"{z.VerbrauchslandBop}\" ist kein zulaessiger Verbrauchsmitgliedstaat.", z.VerbrauchslandBop);

            if (!Enum.IsDefined(typeof(OssSatzart), z.Satzart) || z.Satzart is 0 or 1)
            {
                yield return Fehler("OSS_EXPORT_INVALID_RECORD_TYPE", $"Satzart {z.Satzart} kann nicht als Datenzeile exportiert werden.", z.VerbrauchslandBop);
                // The remaining checks depend on the record type, so an unusable type skips them
                // for this line.
                continue;
            }

            if (z.Satzart == 6)
            {
                // A missing period and an impossible period are reported as separate, mutually
                // exclusive findings, and the amount check runs either way. For example, 2020/Q3
                // is rejected because its year is before 2021.
                if (z.UrsprungJahr is null || z.UrsprungQuartal is null)
                    yield return Fehler("OSS_EXPORT_CORRECTION_NO_PERIOD", $"Berichtigung fuer {z.VerbrauchslandBop} ohne Ursprungszeitraum.", z.VerbrauchslandBop);
                else if (z.UrsprungQuartal.Value is < 1 or > 4 || z.UrsprungJahr.Value < 2021 || z.UrsprungJahr.Value > 2100)
                    yield return Fehler("OSS_EXPORT_INVALID_CORRECTION_PERIOD",
                        $"Berichtigung fuer {z.VerbrauchslandBop}: der Ursprungszeitraum {z.UrsprungJahr}/Q{z.UrsprungQuartal} existiert nicht " +
                        "(Quartal 1 bis 4, Jahr ab 2021).", z.VerbrauchslandBop);
                if (z.BisherErklaerterBetrag is null || z.BerichtigterBetrag is null)
                    yield return Fehler("OSS_EXPORT_CORRECTION_EMPTY_AMOUNT", $"Berichtigung fuer {z.VerbrauchslandBop}: bisher erklaerter und berichtigter Steuerbetrag sind Pflichtfelder.", z.VerbrauchslandBop);
            }
            else
            {
                // SteuersatzTyp matches case-sensitively after trimming, so "standard" yields an
                // empty type and is rejected here.
                if (string.IsNullOrEmpty(SteuersatzTyp(z.VatSatzart)))
                    yield return Fehler("OSS_EXPORT_INVALID_RATE_TYPE", $"Steuersatztyp \"{z.VatSatzart}\" ist fuer die BOP-Datei nicht zulaessig.", z.VerbrauchslandBop);
                // Zero and negative rates fail. A rate of 7.5 passes, while 7.125 fails because
                // rounding it to two places changes its value.
                if (z.VatSatz <= 0 || decimal.Round(z.VatSatz, 2) != z.VatSatz)
                {
                    yield return Fehler("OSS_EXPORT_INVALID_RATE",
                        $"Steuersatz {z.VatSatz} ist nicht exportierbar (positiv, hoechstens zwei " +
                        "Nachkommastellen).", z.VerbrauchslandBop);
                }
                // Both amounts get the same two checks, and each failing amount yields its own
                // finding.
                foreach (var (name, betrag) in new[] { ("Bemessungsgrundlage", z.BemessungsgrundlageEur), ("Steuerbetrag", z.SteuerbetragEur) })
                {
                    // Exakt: ein Unterschied von weniger als 0,001 ist ein Unterschied und darf
                    // nicht still auf zwei Stellen zusammenfallen.
                    if (decimal.Round(betrag, 2) != betrag)
                    {
                        yield return Fehler("OSS_EXPORT_INVALID_AMOUNT_FORMAT",
                            $"{name} {betrag} hat mehr als zwei Nachkommastellen. Der Wert wird " +
                            "nicht stillschweigend gerundet.", z.VerbrauchslandBop);
                    }
                    else if (Math.Abs(betrag) >= 10_000_000_000m)
                    {
                        // Ten billion is the first value that needs eleven integer digits, while
                        // 9999999999.99 still fits. Negative amounts are measured by their
                        // absolute value.
                        yield return Fehler("OSS_EXPORT_AMOUNT_TOO_LARGE",
                            $"{name} {betrag} sprengt das Feldformat N(12,2).", z.VerbrauchslandBop);
                    }
                }

                // Types 2 and 3 need nothing beyond the rate and amount checks. Types 4 and 5 add
                // checks on countries and identification numbers.
                if (z.Satzart == 4)
                {
                    if (string.IsNullOrWhiteSpace(z.NiederlassungLandBop))
                    {
                        yield return Fehler("OSS_EXPORT_MISSING_ESTABLISHMENT_COUNTRY",
                            "Satzart 4 verlangt das Land der festen Niederlassung.", z.VerbrauchslandBop);
                    }
                    else if (!BopCountryCode.IstZulaessig(z.NiederlassungLandBop))
                    {
                        yield return Fehler("OSS_EXPORT_INVALID_ESTABLISHMENT_COUNTRY",
                            $"\"{z.NiederlassungLandBop}\" ist kein zulaessiges Land der festen Niederlassung.", z.VerbrauchslandBop);
                    }

                    // The ID check runs against the establishment country even when that country
                    // is missing or invalid, so one line can collect several findings.
                    foreach (var b in PruefeKennnummern(z, z.NiederlassungLandBop, kontext, 4)) yield return b;
                }

                if (z.Satzart == 5)
                {
                    // A null kind and an out-of-range kind get separate codes, and either one
                    // blocks the file.
                    if (z.ArtWarenlieferer is null)
                    {
                        yield return Fehler("OSS_EXPORT_MISSING_SUPPLIER_KIND",
                            "Satzart 5: \"Art des Warenlieferers\" ist nicht gesetzt. Sie wird beim Anlegen des Umsatzes eingefroren und " +
                            "hier nicht ergaenzt (1 = feste Niederlassung, 2 = elektronische Schnittstelle).", z.VerbrauchslandBop);
                    }
                    else if (z.ArtWarenlieferer is < 1 or > 2)
                    {
                        yield return Fehler("OSS_EXPORT_INVALID_SUPPLIER_KIND",
                            $"\"Art des Warenlieferers\" = {z.ArtWarenlieferer} ist nicht zulaessig " +
                            "(1 = feste Niederlassung, 2 = elektronische Schnittstelle).", z.VerbrauchslandBop);
                    }

                    if (string.IsNullOrWhiteSpace(z.AbgangslandBop))
                    {
                        yield return Fehler("OSS_EXPORT_MISSING_DISPATCH_COUNTRY", "Satzart 5 verlangt das Land des Beginns der Befoerderung.", z.VerbrauchslandBop);
                    }
                    else
                    {
                        // An invalid dispatch country is reported but is still used as the lookup
                        // key for the ID check below. That check also runs when the supplier kind
                        // is missing or out of range, because only the value 2 skips it.
                        if (!BopCountryCode.IstZulaessig(z.AbgangslandBop))
                            yield return Fehler("OSS_EXPORT_INVALID_DISPATCH_COUNTRY", $"\"{z.AbgangslandBop}\" ist kein zulaessiges Abgangsland.", z.VerbrauchslandBop);

                        // Bei elektronischer Schnittstelle wird keine Registrierung im
                        // Abgangsland verlangt.
                        if (z.ArtWarenlieferer != 2)
                            foreach (var b in PruefeKennnummern(z, z.AbgangslandBop, kontext, 5)) yield return b;
                    }
                }
            }
        }

    }

    /// <summary>
    /// Das Schema erlaubt je Zeile genau eine Kennnummer: USt-IdNr. oder Steuernummer, nicht beide.
    /// Traegt die Zeile keine, muss fuer das Land eine eigene Registrierung im Kontext hinterlegt sein.
    /// </summary>
    private static IEnumerable<OssPruefBefund> PruefeKennnummern(
        OssReturnLine z, string? land, OssBopExportKontext kontext, int satzart)
    {
        // Uses the same trimming as Kennnummern, so blank values count as absent and the check
        // agrees with what the rows would contain.
        bool ust = (z.UstIdNr ?? string.Empty).Trim().Length > 0;
        bool steuer = (z.Steuernummer ?? string.Empty).Trim().Length > 0;

        // A line with both numbers is rejected here, whereas Kennnummern would keep the VAT ID.
        // The yield break prevents a second finding for the same line.
        if (ust && steuer)
        {
            yield return Fehler("OSS_EXPORT_BOTH_TAX_IDS",
                $"Satzart {satzart}: USt-IdNr. UND Steuernummer sind gefuellt. Die " +
                "Schnittstelle erwartet genau eine von beiden.", z.VerbrauchslandBop);
            yield break;
        }

        // One number on the line is enough, and the context registration is then not consulted.
        if (ust || steuer)
            yield break;

        // Keine Nummer an der Zeile: fehlt auch die eigene Registrierung, ist die Datei zurueckzuweisen.
        bool eigeneNummerN = !string.IsNullOrEmpty(land) && kontext.RegistrierungJeAbgangsland != null
                             && kontext.RegistrierungJeAbgangsland.TryGetValue(land, out var eigeneNummer)
                             && !string.IsNullOrWhiteSpace(eigeneNummer);
        // A null or empty country also ends here, and the message then names an empty country.
        if (!eigeneNummerN)
        {
            yield return Fehler("OSS_EXPORT_NO_DISPATCH_REGISTRATION",
                $"Satzart {satzart}: Fuer {land} ist weder an der Zeile noch in der " +
                "Konfiguration eine eigene USt-IdNr. oder Steuernummer hinterlegt. Eine fremde Nummer darf nicht eingetragen werden.",
                z.VerbrauchslandBop);
        }
    }

    /// <summary>
    /// Labels every checked value so a finding can name the field. Null values are yielded too, and
    /// HatUnzulaessigeZeichen treats them as harmless.
    /// </summary>
    private static IEnumerable<(string Feld, string? Wert)> Textfelder(
        OssReturn meldung, IReadOnlyList<OssReturnLine> zeilen, OssBopExportKontext kontext)
    {
        yield return ("USt-IdNr.", kontext.UstIdNr);
        // All five fields of a line are checked whatever its record type, including fields that
        // type never writes.
        foreach (var z in zeilen)
        {
            yield return ("Verbrauchsland", z.VerbrauchslandBop);
            yield return ("Abgangsland", z.AbgangslandBop);
            yield return ("Niederlassungsland", z.NiederlassungLandBop);
            yield return ("USt-IdNr. der Niederlassung", z.UstIdNr);
            yield return ("Steuernummer der Niederlassung", z.Steuernummer);
        }
        if (kontext.RegistrierungJeAbgangsland != null)
        {
            // Only the registration values are checked, each under a label that includes its
            // country key.
            foreach (var kv in kontext.RegistrierungJeAbgangsland)
                yield return ("Registrierung " + kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// Builds every finding in this class, always with error severity. Per-line findings carry the
    /// line's consumption country.
    /// </summary>
    private static OssPruefBefund Fehler(string code, string meldung, string? land = null)
        => new() { Schwere = OssPruefSchwere.Fehler, Code = code, Meldung = meldung, Verbrauchsland = land };

    /// <summary>SHA256-Hex, damit jede Datei nachvollziehbar bleibt.</summary>
    public static string Hash(string inhalt)
    {
        // Uses the same encoding as Zeichensatz, so the digest covers exactly the bytes returned
        // in CsvBytes.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(inhalt);
        var sb = new StringBuilder(bytes.Length * 2);
        // Lowercase hex of the 32-byte digest, 64 characters in total.
        foreach (var b in SHA256.HashData(bytes)) sb.Append(b.ToString("x2", Zahlen));
        return sb.ToString();
    }

    /// <summary>
    /// Null is passed on through the null-forgiving operator. SteuersatzTyp maps null to an empty
    /// type, so null ranks 1 like every non-standard type.
    /// </summary>
    internal static int Rangfolge(string? satzart) => SteuersatzTyp(satzart!) == "STANDARD" ? 0 : 1;
}
