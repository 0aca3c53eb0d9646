using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Tax;
using System.Security.Cryptography;

namespace BribeRio.Database;

/// <summary>
/// Die MCP-Arbeit an OSS-Quartalsmeldungen:
///
/// <list type="bullet">
///   <item>der <b>Blick</b> (<see cref="LadeAsync"/>, <see cref="PflichtenAsync"/>): eine Meldung,
///         das frisch aggregierte Verzeichnis als Abgleich daneben, die Prüfung, die Luecken,</item>
///   <item>das <b>Entwurfswerkzeug</b> (<see cref="AktualisiereEntwurfAsync"/>): ein Entwurf
///         aus dem heutigen Verzeichnis, angelegt oder neu aufgebaut nur, solange die Meldung
///         Entwurf oder geprüft ist.</item>
/// </list>
/// </summary>
public static class OssQuartalsDienst
{
    /// <summary>Die Herkunft auf jeder KI-Revisionszeile ("KI"), auch wenn der Aufrufer eine andere nennt.</summary>
    public const string QuelleKi = "KI";

    /// <summary>
    /// Das aktuelle Datum in Europa/Berlin. Die Abgabefrist endet am 10. des Folgemonats
    /// Berliner Zeit (<see cref="OssQuartal.Abgabefrist"/>), nicht an einer UTC-Grenze – die
    /// letzte Stunde des Tages ginge sonst auf den Folgetag.
    /// </summary>
    public static DateTime HeuteDeutschland(DateTime utc)
    {
        try
        {
            // Windows resolves time zones by registry ID and other systems by IANA ID, so the ID
            // has to be picked per platform or the lookup fails.
            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "W. Europe Standard Time" : "Europe/Berlin");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz).Date;
        }
        catch (TimeZoneNotFoundException)
        {
            // This fallback uses the server's local zone, so near midnight "today" can differ from
            // the Berlin date.
            return utc.ToLocalTime().Date;
        }
    }

    /// <summary>
    /// Die für einen Zeitraum wirksame Registrierung. Bevorzugt genau <b>eine</b>, die am
    /// Quartalsende wirksam ist. Ohne wirksame Registrierung gewinnt die erste eingerichtete,
    /// damit im Entwurf wenigstens der gespeicherte Mitgliedstaat erscheint.
    /// </summary>
    public static OssRegistration? RegistrierungFuer(OssKonfigurationsStand stand, OssQuartal quartal)
    {
        // Null entries are skipped, and a registration counts only if it is effective on the last
        // day of the quarter.
        OssRegistration? wirksam = stand.Registrierungen.FirstOrDefault(r => r is not null && r.WirksamAm(quartal.Ende).IstWirksam);
        return wirksam ?? stand.Registrierungen.FirstOrDefault(r => r is not null);
    }

    /// <summary>Der wiederholbare Lesezugriff auf <paramref name="quartal"/>.</summary>
    public static async Task<OssQuartalsStand> LadeAsync(OssQuartalsQuellen q, OssQuartal quartal,
        CancellationToken ct = default)
    {
        DateTime heute = HeuteDeutschland(q.JetztUtc());
        // A missing configuration is treated as an empty one, so there are no registrations and
        // the first-registration fallback yields null.
        OssKonfigurationsStand konfiguration = await q.Konfiguration(ct).ConfigureAwait(false) ?? new OssKonfigurationsStand();
        OssRegistration? registrierung = RegistrierungFuer(konfiguration, quartal);

        OssReturn? meldung = await q.Meldungen.GetMeldungAsync(quartal.Jahr, quartal.Quartal).ConfigureAwait(false);
        IReadOnlyList<OssReturnLine> zeilen = meldung is null
            ? Array.Empty<OssReturnLine>()
            : await q.Meldungen.GetZeilenAsync(meldung.Id).ConfigureAwait(false) ?? Array.Empty<OssReturnLine>();
        // The repository calls take no token, so cancellation is checked here and passed on only
        // to the gap search.
        ct.ThrowIfCancellationRequested();

        IReadOnlyList<OssTransaction> quellen = await q.Ledger.GetTransaktionenAsync(quartal.Jahr, quartal.Quartal).ConfigureAwait(false);
        var verzeichnis = (quellen ?? Array.Empty<OssTransaction>()).Where(t => t is not null).ToList();
        // This is null when no correction references an earlier year, and the aggregator then gets
        // no correction base.
        Func<string, OssQuartal, decimal?>? basis = await BerichtigungsBasisAsync(q.Meldungen, quartal, verzeichnis).ConfigureAwait(false);
        OssMeldungsErgebnis frisch = OssMeldungsAggregator.Erstelle(q.FirmaId, quartal, verzeichnis, registrierung, basis);
        OssMeldungsAbgleich? abgleich = meldung is null ? null : OssMeldungsAggregator.Vergleiche(meldung, zeilen, frisch);
        OssLueckenErgebnis luecken = await OssLueckenDienst.SucheAsync(q.Dokumente, q.Ledger, quartal, verzeichnis, ct, q.Teilrechnungen).ConfigureAwait(false);

        // If a return is stored, the checks run on it. Otherwise they run on the freshly
        // aggregated one, and the payment below uses the same lines.
        OssReturn pruefMeldung = meldung ?? frisch.Meldung;
        IReadOnlyList<OssReturnLine> pruefZeilen = meldung is null ? frisch.Zeilen : zeilen;
        OssPruefErgebnis pruefung = OssMeldungsPruefung.Pruefe(pruefMeldung, pruefZeilen, frisch.Ausgeschlossen, registrierung, abgleich, heute, luecken.Vollstaendigkeit);

        return new OssQuartalsStand
        {
            Quartal = quartal,
            Frist = quartal.Abgabefrist.Date,
            TageBisFrist = (quartal.Abgabefrist.Date - heute).Days,
            Abgeschlossen = heute > quartal.Ende.Date,
            OssAktiv = konfiguration.OssAktiv,
            VierAugenPflicht = konfiguration.VierAugenPflicht,
            Registrierung = registrierung,
            Meldepflichtig = OssFristUebersicht.IstMeldepflichtig(quartal, konfiguration.Registrierungen),
            Meldung = meldung,
            Zeilen = zeilen,
            Verzeichnis = verzeichnis,
            Frisch = frisch,
            Abgleich = abgleich,
            Vollstaendigkeit = luecken.Vollstaendigkeit,
            BelegeNachId = luecken.BelegeNachId,
            Pruefung = pruefung,
            Zahlung = OssZahlungsBerechnung.Aus(pruefZeilen)
        };
    }

    /// <summary>
    /// Die Meldepflichten der letzten <paramref name="rueckblick"/> Quartale bis zum zuletzt
    /// abgeschlossenen, nach Dringlichkeit (<see cref="OssFristUebersicht.Ermittle"/>).
    /// </summary>
    public static async Task<IReadOnlyList<OssQuartalsPflicht>> PflichtenAsync(OssQuartalsQuellen q,
        int rueckblick = 8, CancellationToken ct = default)
    {
        DateTime heute = HeuteDeutschland(q.JetztUtc());
        OssKonfigurationsStand konfiguration = await q.Konfiguration(ct).ConfigureAwait(false) ?? new OssKonfigurationsStand();
        // The current quarter is never listed; the window ends at the last closed quarter.
        OssQuartal juengstes = OssQuartal.Fuer(heute).Vorheriges;
        OssQuartal aeltestes = juengstes;
        // A rueckblick of 0 or less still yields one quarter. With 8 and today in Q2/2024, the
        // window runs from Q2/2022 to Q1/2024.
        for (int i = 1; i < Math.Max(1, rueckblick); i++)
        {
            aeltestes = aeltestes.Vorheriges;
        }

        var meldungen = new List<OssReturn>();
        // Whole years are loaded, so returns outside the window are passed on as well.
        for (int jahr = aeltestes.Jahr; jahr <= juengstes.Jahr; jahr++)
        {
            meldungen.AddRange((await q.Meldungen.GetMeldungenAsync(jahr).ConfigureAwait(false) ?? Array.Empty<OssReturn>())
                .Where(m => m is not null));
        }

        return OssFristUebersicht.Ermittle(konfiguration.Registrierungen, meldungen, heute, rueckblick);
    }

    /// <summary>
    /// Legt die Meldung zu <paramref name="quartal"/> als Entwurf an oder baut einen bereits
    /// bestehenden Entwurf (oder eine geprüfte Meldung) frisch aus dem heutigen Verzeichnis auf.
    /// Eine gespeicherte Meldung muss <paramref name="erwarteterStatus"/> und
    /// <paramref name="erwarteterHash"/> tragen, sonst wird der Aufruf als Konflikt abgewiesen.
    /// Jeder Aufbau wird mit der Herkunft <see cref="QuelleKi"/> in der Revisionsspur protokolliert.
    /// </summary>
    public static async Task<OssQuartalsAktion> AktualisiereEntwurfAsync(OssQuartalsQuellen q, OssQuartal quartal,
        string? erwarteterStatus, string? erwarteterHash, string? benutzer, Func<string, bool> hatRecht,
        CancellationToken ct = default)
    {
        // The right is checked before anything is loaded or written.
        if (!hatRecht("Oss.Validate")) return OssQuartalsAktion.Nein("kein_recht", "Für Entwürfe der OSS-Meldung fehlt das Recht Oss.Validate.");
        // Nothing is written unless it can also be audited.
        if (q.Revision is null) return OssQuartalsAktion.Nein("nicht_moeglich", "Ohne Revisionsspur wird keine OSS-Meldung geschrieben.");

        OssQuartalsStand verzeichnis = await LadeAsync(q, quartal, ct).ConfigureAwait(false);
        DateTime jetztUtc = q.JetztUtc();

        if (verzeichnis.Meldung is null)
        {
            // With no stored return, only an empty expectation or "keine" is accepted. Any other
            // status means the caller saw a state that no longer exists.
            if (!string.IsNullOrWhiteSpace(erwarteterStatus) && !string.Equals(erwarteterStatus, "keine", StringComparison.OrdinalIgnoreCase))
            {
                return OssQuartalsAktion.Nein("konflikt", $"Erwartet war eine Meldung im Status {erwarteterStatus}, gespeichert ist keine – erst neu lesen.", verzeichnis);
            }

            OssMeldungsErgebnis neu = await NeuAggregiertAsync(q, quartal, verzeichnis, benutzer).ConfigureAwait(false);
            OssReturn angelegt;
            try
            {
                angelegt = await q.Meldungen.AddMeldungAsync(neu.Meldung, neu.Zeilen).ConfigureAwait(false);
            }
            catch (InvalidOperationException konflikt)
            {
                return OssQuartalsAktion.Nein("konflikt", $"Die Meldung wurde inzwischen anderweitig angelegt: {konflikt.Message}", verzeichnis);
            }
            // The audit is written after the store. If it fails, the caller gets a warning, but
            // the saved return is not rolled back.
            string? warnung = await ProtokolliereAsync(q, OssAuditProtokoll.MeldungAufgebaut(angelegt, null, jetztUtc, benutzer)).ConfigureAwait(false);

            return new OssQuartalsAktion
            {
                Ergebnis = "angelegt",
                Warnung = warnung,
                Meldung = angelegt.IstNullmeldung
                    ? $"Nullmeldung Q{quartal.Quartal}/{quartal.Jahr} als Entwurf angelegt."
                    : $"Entwurf Q{quartal.Quartal}/{quartal.Jahr} angelegt.",
                Stand = await LadeAsync(q, quartal, ct).ConfigureAwait(false)
            };
        }

        OssReturn gespeichert = verzeichnis.Meldung;
        // Status is compared case-insensitively and the hash ordinally, with null and empty
        // treated as equal. Both must match before anything is rebuilt.
        if (!string.Equals(erwarteterStatus, gespeichert.Status, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(erwarteterHash ?? string.Empty, gespeichert.BerechnungHash ?? string.Empty, StringComparison.Ordinal))
        {
            return OssQuartalsAktion.Nein("konflikt",
                $"Die gespeicherte Meldung steht auf Status {gespeichert.Status} mit anderer Prüfsumme als erwartet – erst den Stand neu lesen (oss_review), dann mit expectedStatus/expectedHash erneut aufrufen.", verzeichnis);
        }
        // The expectation check runs first, so a stale caller is rejected even when nothing would
        // change. An up-to-date draft is neither written nor audited.
        if (verzeichnis.Abgleich?.IstAktuell == true)
        {
            return new OssQuartalsAktion { Ergebnis = "unveraendert", Meldung = "Der Entwurf entspricht bereits dem OSS-Verzeichnis.", Stand = verzeichnis };
        }

        OssReturnStatus aktuell = OssMeldungsWorkflow.Aktuell(gespeichert);
        // Only Entwurf and Geprueft are rebuilt here. The message tells apart states that a person
        // may still rebuild from states that are frozen.
        if (aktuell != OssReturnStatus.Entwurf && aktuell != OssReturnStatus.Geprueft)
        {
            return OssQuartalsAktion.Nein("nicht_moeglich", OssMeldungsWorkflow.DarfNeuAggregieren(aktuell)
                    ? $"Die Meldung ist bereits {aktuell}. Ein Neuaufbau setzt Prüfung und Freigabe eines Menschen zurück – das geschieht nur in BribeRio (Einstellungen › OSS-Quartalsmeldung › „Neu erzeugen“)."
                    : $"Die Meldung ist {aktuell} und damit eingefroren. Abweichungen gehören in eine Berichtigung einer späteren Meldung.",
                verzeichnis);
        }

        OssMeldungsErgebnis frisch = await NeuAggregiertAsync(q, quartal, verzeichnis, benutzer).ConfigureAwait(false);

        OssReturn aufgebaut;
        try
        {
            aufgebaut = await q.Meldungen.ErsetzeEntwurfAsync(gespeichert.Kopie(), frisch.Meldung, frisch.Zeilen).ConfigureAwait(false);
        }
        catch (OssMeldungKonfliktException zeitkonflikt)
        {
            return OssQuartalsAktion.Nein("konflikt", zeitkonflikt.Message, verzeichnis);
        }
        // The previously stored return is passed along so the audit entry holds both the old and
        // the new state.
        string? aufbauWarnung = await ProtokolliereAsync(q, OssAuditProtokoll.MeldungAufgebaut(aufgebaut, gespeichert, jetztUtc, benutzer)).ConfigureAwait(false);

        return new OssQuartalsAktion
        {
            Ergebnis = "aktualisiert",
            Warnung = aufbauWarnung,
            Meldung = $"Entwurf Q{quartal.Quartal}/{quartal.Jahr} aus dem heutigen OSS-Verzeichnis neu aufgebaut.",
            Stand = await LadeAsync(q, quartal, ct).ConfigureAwait(false)
        };
    }

    /// <summary>Die Datei in den Zielordner schreiben – dateisystem-sicherer Name aus USt-IdNr. und
    /// Quartal; eine bereits vorhandene gleiche Datei bleibt stehen, eine abweichende wird als
    /// veraltet beiseitegelegt.</summary>
    private static async Task<string> SchreibeAsync(string ordner, OssQuartal quartal, string? ustId,
        OssBopExportErgebnis export, CancellationToken ct)
    {
        Directory.CreateDirectory(ordner);
        string stamm = $"OSS_{Dateiteil(ustId)}_{quartal.Jahr}-Q{quartal.Quartal}";
        string ziel = Path.Combine(ordner, stamm + ".csv");
        if (File.Exists(ziel))
        {
            // An identical file is left untouched and its path returned, so repeated exports do
            // not create copies.
            byte[] vorhanden = await File.ReadAllBytesAsync(ziel, ct).ConfigureAwait(false);
            string vorhandenHash = HashVon(vorhanden);
            if (string.Equals(vorhandenHash, export.DateiHash, StringComparison.OrdinalIgnoreCase))
            {
                return ziel;
            }
            // The old file is kept under the first 8 hex digits of its hash. An earlier aside with
            // the same prefix is overwritten.
            string alt = Path.Combine(ordner, stamm + "_veraltet_" + vorhandenHash.Substring(0, Math.Min(8, vorhandenHash.Length)) + ".csv");
            File.Move(ziel, alt, overwrite: true);
        }
        // The export is written to a temp file and then moved, so the target name never holds a
        // half-written file.
        string temp = ziel + ".tmp";
        await File.WriteAllBytesAsync(temp, export.CsvBytes, ct).ConfigureAwait(false);
        File.Move(temp, ziel, overwrite: true);

        // The file is read back to confirm its bytes. On a mismatch it throws and the file stays
        // in place.
        byte[] gelesen = await File.ReadAllBytesAsync(ziel, ct).ConfigureAwait(false);
        if (!string.Equals(HashVon(gelesen), export.DateiHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"Die geschriebene Datei {ziel} hat nicht die Prüfsumme des Exports.");
        }

        return ziel;
    }

    private static string Dateiteil(string? ustId)
    {
        string basis = string.IsNullOrWhiteSpace(ustId) ? "ohne-UStIdNr" : ustId.Trim();
        // Only letters, digits and hyphens are kept. For example, " DE 123.456 " becomes
        // "DE123456".
        return new string(basis.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
    }

    /// <summary>
    /// This gives 64 uppercase hex digits, which is why the comparisons against DateiHash ignore
    /// case.
    /// </summary>
    private static string HashVon(byte[] inhalt) => Convert.ToHexString(SHA256.HashData(inhalt));

    /// <summary>
    /// Frisch aggregiert – mit der Berichtigungs-Basis aus den früheren Quartalsmeldungen, auf die
    /// Berichtigungen im Verzeichnis verweisen.
    /// </summary>
    private static async Task<OssMeldungsErgebnis> NeuAggregiertAsync(OssQuartalsQuellen q, OssQuartal quartal, OssQuartalsStand stand, string? benutzer)
    {
        Func<string, OssQuartal, decimal?>? basis = await BerichtigungsBasisAsync(q.Meldungen, quartal, stand.Verzeichnis).ConfigureAwait(false);
        return OssMeldungsAggregator.Erstelle(q.FirmaId, quartal, stand.Verzeichnis, stand.Registrierung, basis, benutzer);
    }

    /// <summary>
    /// Liest die Quartalsmeldungen ab dem frühesten referenzierten Jahr (höchstens vier Jahre zurück)
    /// ohne das Quartal selbst ein und baut aus ihren Zeilen eine <see cref="OssBerichtigungsBasis"/> –
    /// <c>null</c>, wenn keine Transaktion eine frühere Meldung referenziert, damit kein Aufwand
    /// entsteht, der nicht gebraucht wird.
    /// </summary>
    private static async Task<Func<string, OssQuartal, decimal?>?> BerichtigungsBasisAsync(
        IOssMeldungRepository repo, OssQuartal quartal, IReadOnlyList<OssTransaction> transaktionen)
    {
        // Only "Correction" transactions that carry an origin year count as references.
        IReadOnlyList<int> referenziert = transaktionen
            .Where(t => string.Equals(t.TransaktionsArt, "Correction", StringComparison.OrdinalIgnoreCase) && t.UrsprungJahr.HasValue)
            .Select(t => t.UrsprungJahr!.Value).ToList();
        if (referenziert.Count == 0)
        {
            return null;
        }

        // The search goes back at most four years. For a 2024 quarter that references 2018, it
        // starts at 2020.
        int frueheste = Math.Max(referenziert.Min(), quartal.Jahr - 4);
        var meldungen = new List<(OssReturn Meldung, IReadOnlyList<OssReturnLine> Zeilen)>();
        for (int jahr = frueheste; jahr <= quartal.Jahr; jahr++)
        {
            foreach (OssReturn? m in await repo.GetMeldungenAsync(jahr).ConfigureAwait(false) ?? Array.Empty<OssReturn>())
            {
                // The quarter itself is skipped so that its own return never feeds its correction
                // base. Later quarters of the same year are still read.
                if (m is null || (m.Jahr == quartal.Jahr && m.Quartal == quartal.Quartal))
                {
                    continue;
                }
                meldungen.Add((m, await repo.GetZeilenAsync(m.Id).ConfigureAwait(false)));
            }
        }
        return OssBerichtigungsBasis.Ermittle(meldungen, quartal);
    }

    /// <summary>
    /// Schreibt <paramref name="eintrag"/> mit der Herkunft <see cref="QuelleKi"/> in die Revisionsspur.
    /// Gibt bei einem Ausfall eine Warnung zurück, statt die Aktion scheitern zu lassen.
    /// </summary>
    private static async Task<string?> ProtokolliereAsync(OssQuartalsQuellen q, OssAuditEintrag? eintrag)
    {
        if (eintrag is null || q.Revision is null)
        {
            return null;
        }

        // The source is always overwritten with KI, whatever the caller set.
        eintrag.Quelle = QuelleKi;
        try
        {
            await q.Revision.AddAsync(eintrag).ConfigureAwait(false);
            return null;
        }
        catch (Exception ausfall)
        {
            Console.Error.WriteLine($"BribeRio-MCP: OSS-Revisionseintrag {eintrag.Aktion} nicht geschrieben: {ausfall.Message}");
            return $"Der Revisionseintrag ({eintrag.Aktion}) wurde nicht geschrieben: {ausfall.Message}. Bitte in BribeRio prüfen.";
        }
    }
}
