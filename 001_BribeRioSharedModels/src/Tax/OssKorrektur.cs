namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Berichtigung eines OSS-Umsatzes (ART. 158.4 OSS-VO).
///
/// <list type="number">
///   <item>Die Berichtigung wird in der OSS-Erklärung des Quartals erklärt, in dem
///         der Korrekturstichtag liegt; der ursprüngliche Besteuerungszeitraum
///         wird als Ursprung mitgeführt.</item>
///   <item>Eine Berichtigung ist nur innerhalb von <b>drei Jahren</b> nach der
///         Abgabefrist des ursprünglichen Quartals möglich (ART. 158.4).</item>
///   <item>Nach dem Ende der OSS-Teilnahme wird keine OSS-Berichtigung erzeugt.</item>
/// </list>
/// </summary>
public static class OssKorrekturRegel
{
    /// <summary>Berichtigungszeitraum in Jahren (ART. 158.4 a) OSS-VO).</summary>
    public const int BerichtigungsfristJahre = 3;

    /// <param name="ursprung">Der ursprüngliche, bestätigte OSS-Umsatz.
    /// Ohne ihn (Korrekturbeleg ohne erfassten Ursprung) ist eine OSS-Berichtigung
    /// nie ableitbar — das Ergebnis ist dann eine manuelle Prüfung.</param>
    /// <param name="korrekturStichtag">Zeitpunkt, an dem der unrichtige Umsatz
    /// bekannt wird (für Ausgangsrechnungen üblicherweise das Datum
    /// der Korrekturrechnung).</param>
    public static OssKorrekturErgebnis Erstelle(OssBelegDaten korrekturBeleg,
        OssTransaction ursprung, DateTime korrekturStichtag,
        OssRegistration registrierung, string grund,
        Func<string, OssQuartal, OssExchangeRate> kursSuche = null)
    {
        // A missing receipt is a caller error and throws. A missing original entry is a data gap
        // and returns a review result.
        if (korrekturBeleg == null) throw new ArgumentNullException(nameof(korrekturBeleg));
        // Without an original entry there is no original quarter, so this result leaves both
        // quarters unset, unlike the later refusals.
        if (ursprung == null)
            return new OssKorrekturErgebnis
            {
                Weg = OssKorrekturWeg.ManuellePruefung,
                RequiresReview = true,
                Code = "OSS_CORRECTION_WITHOUT_ORIGIN",
                Grund = "Zu diesem Korrekturbeleg ist kein urspruenglicher OSS-Umsatz " +
                          "auffindbar. Eine Berichtigung ohne Ursprungszeitraum und ohne " +
                          "Mitgliedstaat des Verbrauchs kann nicht erzeugt werden."
            };

        var ursprungsQuartal = new OssQuartal(ursprung.OssJahr, ursprung.OssQuartal);
        // The reporting quarter is always the one containing the cut-off date, whatever the
        // original quarter was.
        var meldeQuartal = OssQuartal.Fuer(korrekturStichtag);

        // ART. 158.4 a) OSS-VO: spätestens drei Jahre ab der Abgabefrist des
        // ursprünglichen Quartals. Verglichen wird tagesgenau.
        var verfristungsEnde = ursprungsQuartal.Abgabefrist.AddYears(BerichtigungsfristJahre);
        // The correction is blocked when either the cut-off date or the filing deadline of the
        // quarter it would be reported in is after the window end. A cut-off date inside the
        // window can still fail if its own return would be filed too late.
        if (korrekturStichtag.Date > verfristungsEnde.Date ||
            meldeQuartal.Abgabefrist.Date > verfristungsEnde.Date)
        {
            // Both quarters are returned so the review can show which periods were compared.
            return new OssKorrekturErgebnis
            {
                Weg = OssKorrekturWeg.ManuellePruefung,
                RequiresReview = true,
                UrsprungsQuartal = ursprungsQuartal,
                MeldeQuartal = meldeQuartal,
                Code = "OSS_CORRECTION_OUTSIDE_WINDOW",
                Grund = $"Der urspruengliche Besteuerungszeitraum {ursprungsQuartal} liegt ausserhalb " +
                          $"des Berichtigungszeitraums (bis {verfristungsEnde:dd.MM.yyyy}). Die Berichtigung " +
                          "ist nicht mehr ueber eine nachfolgende OSS-Erklaerung moeglich."
            };
        }

        // Registrierungsstand am Korrekturstichtag.
        var effekt = registrierung?.WirksamAm(korrekturStichtag);

        // OSS-Teilnahme beendet: Die Berichtigung ist nicht mehr ueber eine nachfolgende
        // OSS-Erklaerung moeglich, sondern ggf. direkt im Verbrauchsstaat.
        if (registrierung != null && registrierung.EffectiveUntil.HasValue &&
            korrekturStichtag.Date > registrierung.EffectiveUntil.Value.Date)
        {
            // The route here differs from the other refusals because the correction may have to be
            // made directly in the member state of consumption.
            return new OssKorrekturErgebnis
            {
                Weg = OssKorrekturWeg.DirektImVerbrauchsstaat,
                RequiresReview = true,
                UrsprungsQuartal = ursprungsQuartal,
                MeldeQuartal = meldeQuartal,
                Code = "OSS_CORRECTION_AFTER_DEREGISTRATION",
                Grund = $"Die OSS-Teilnahme endete am {registrierung.EffectiveUntil:dd.MM.yyyy}. " +
                          $"Eine Berichtigung zu {ursprungsQuartal} kann unmittelbar im " +
                          $"Mitgliedstaat {ursprung.Verbrauchsland} erforderlich sein und wird nicht " +
                          "automatisch als OSS-Berichtigung erzeugt."
            };
        }

        // When no registration is passed, the effective state is null and the correction proceeds
        // without a review.
        if (effekt != null && effekt.RequiresManualReview)
        {
            // The registration's own code and reason are shown as they stand.
            return new OssKorrekturErgebnis
            {
                Weg = OssKorrekturWeg.ManuellePruefung,
                RequiresReview = true,
                UrsprungsQuartal = ursprungsQuartal,
                MeldeQuartal = meldeQuartal,
                Code = effekt.Code,
                Grund = effekt.Reason
            };
        }

        // Umrechnung in die Meldewährung zum Kurs des Meldequartals.
        var umrechnung = OssWaehrungsUmrechner.InMeldewaehrung(
            korrekturBeleg.Waehrung, korrekturBeleg.Netto, korrekturBeleg.Ust, meldeQuartal, kursSuche);
        // A failed conversion passes the converter's own code and message through unchanged.
        if (!umrechnung.Erfolgreich)
        {
            return new OssKorrekturErgebnis
            {
                Weg = OssKorrekturWeg.ManuellePruefung,
                RequiresReview = true,
                UrsprungsQuartal = ursprungsQuartal,
                MeldeQuartal = meldeQuartal,
                Code = umrechnung.FehlerCode,
                Grund = umrechnung.Fehler
            };
        }

        // The exchange rate comes from the reporting quarter, not the original quarter, while the
        // country and VAT-rate fields come from the original entry.
        var korrektur = new OssTransaction
        {
            FirmaId = korrekturBeleg.FirmaId,
            BelegTyp = korrekturBeleg.BelegTyp,
            BelegNummer = korrekturBeleg.BelegNummer,
            PositionNr = korrekturBeleg.PositionNr,
            DokumentId = korrekturBeleg.DokumentId,
            Quelle = korrekturBeleg.Quelle,
            QuelleId = korrekturBeleg.QuelleId,
            TransaktionsDatum = korrekturBeleg.Belegdatum,
            SteuerStichtag = korrekturStichtag,
            OssJahr = meldeQuartal.Jahr,
            OssQuartal = meldeQuartal.Quartal,
            // Land-Triple aus dem ursprünglichen Umsatz — nicht neu abgeleiten. Eine
            // Registrierung kann im Korrekturquartal bereits aktualisiert sein; das
            // Aggregationsland muß dem ursprünglichen Meldeeintrag entsprechen, sonst
            // fällt die Berichtigung in eine andere Gruppe und mindert die falsche Steuer.
            KundenTyp = ursprung.KundenTyp,
            KundenLand = ursprung.KundenLand,
            Abgangsland = ursprung.Abgangsland,
            Bestimmungsland = ursprung.Bestimmungsland,
            Verbrauchsland = ursprung.Verbrauchsland,
            Beschreibung = korrekturBeleg.Beschreibung ?? "Berichtigung zu " + ursprung.BelegNummer,
            Menge = korrekturBeleg.Menge,
            OriginalWaehrung = (korrekturBeleg.Waehrung ?? "EUR").Trim().ToUpperInvariant(),
            OriginalNetto = korrekturBeleg.Netto,
            OriginalUst = korrekturBeleg.Ust,
            OriginalBrutto = korrekturBeleg.Brutto,
            VatKategorie = ursprung.VatKategorie,
            VatSatzart = ursprung.VatSatzart,
            VatSatz = ursprung.VatSatz,
            VatRegelId = ursprung.VatRegelId,
            MeldeWaehrung = "EUR",
            MeldeNetto = umrechnung.Netto,
            MeldeUst = umrechnung.Ust,
            MeldeKurs = umrechnung.Kurs,
            MeldeKursDatum = umrechnung.KursDatum,
            TransaktionsArt = "Correction",
            Meldeweg = "OssUnion",
            RegistrierungId = ursprung.RegistrierungId ?? registrierung?.Id,
            RegelVersion = ursprung.RegelVersion,
            ArtWarenlieferer = ursprung.ArtWarenlieferer,
            NiederlassungLand = ursprung.NiederlassungLand,
            NiederlassungUstId = ursprung.NiederlassungUstId,
            NiederlassungSteuernummer = ursprung.NiederlassungSteuernummer,
            SatzHerkunft = ursprung.SatzHerkunft,
            UrsprungTransaktionId = ursprung.Id,
            UrsprungJahr = ursprung.OssJahr,
            UrsprungQuartal = ursprung.OssQuartal,
            KorrekturGrund = grund,
            RechnungVorhanden = korrekturBeleg.RechnungVorhanden,
            Status = "Offen",
            ErstelltAm = DateTime.UtcNow,
            ErstelltVon = korrekturBeleg.ErstelltVon
        };

        // Only this success path sets the correction. Every earlier result leaves it unset and
        // requires review.
        return new OssKorrekturErgebnis
        {
            Korrektur = korrektur,
            Weg = OssKorrekturWeg.InFolgeErklaerung,
            UrsprungsQuartal = ursprungsQuartal,
            MeldeQuartal = meldeQuartal,
            Code = "OSS_CORRECTION_IN_NEXT_RETURN",
            Grund = $"Berichtigung zu {ursprungsQuartal}, Mitgliedstaat {ursprung.Verbrauchsland}, " +
                      $"erklaert in {meldeQuartal}."
        };
    }
}

/// <summary>
/// The defaults are quantity 1, EUR and invoice present, so a receipt that sets only its amounts is
/// treated as a euro invoice line.
/// </summary>
public sealed class OssBelegDaten
{
    public int FirmaId { get; init; }
    public string BelegTyp { get; init; } = "Rechnung";
    public string BelegNummer { get; init; } = string.Empty;
    public int PositionNr { get; init; }
    public int? DokumentId { get; init; }
    public string Quelle { get; init; } = "Dokument";
    public string QuelleId { get; init; }
    public DateTime Belegdatum { get; init; }
    public string Beschreibung { get; init; }
    public decimal Menge { get; init; } = 1m;
    /// <summary>
    /// Setting this to null is possible. The stored original currency then becomes EUR.
    /// </summary>
    public string Waehrung { get; init; } = "EUR";
    public decimal Netto { get; init; }
    public decimal Ust { get; init; }
    public decimal Brutto { get; init; }
    public DateTime? ZahlungDatum { get; init; }
    public decimal? ZahlungBetrag { get; init; }
    public bool RechnungVorhanden { get; init; } = true;
    public string ErstelltVon { get; init; }
}

/// <summary>
/// Ergebnis der OSS-/Ledger-Ableitung je Quellbeleg: die abgeleitete Transaktion
/// oder die Kennzeichnung als nicht OSS-relevant bzw. manuell zu prüfen, jeweils
/// mit Code und Grund.
/// </summary>
public sealed class OssLedgerErgebnis
{
    /// <summary>
    /// This result type carries no correction route or quarters, unlike the correction result built
    /// above.
    /// </summary>
    public OssTransaction Transaktion { get; init; }
    public bool NichtOssRelevant { get; init; }
    public bool RequiresReview { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Grund { get; init; } = string.Empty;
}
