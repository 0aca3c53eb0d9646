using System;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Stammdatum: die OSS-Teilnahme der Steuerschuldnerin.
///
/// Keine Umsatzposition. Die Registrierung ist ein feststehendes Ereignis mit
/// Nachweis, kein Zustand, der sich nachrechnen liesse. Die Rohdaten (Rechnung,
/// Konten, Kuriere) bleiben unangetastet; damit entsteht auch keine zweite
/// Wahrheitsquelle neben `Journal`.
/// </summary>
public sealed class OssRegistration
{
    public int Id { get; init; }
    public int CompanyId { get; init; }

    /// <summary>
    /// USt-IdNr., unter der der Verkauf registriert ist.
    /// </summary>
    public string? VatId { get; init; }

    public OssRegistrationStatus Status { get; init; }
    public SpecialVatScheme Scheme { get; init; } = SpecialVatScheme.OssUnion;
    public string MemberStateOfIdentification { get; init; } = "DE";
    public bool RegisteredThroughBzst { get; init; } = true;

    public DateTime? RegistrationDate { get; init; }

    /// <summary>
    /// Beginn der wirksamen Einbeziehung. Ohne Datum ist nicht bestimmbar, ob
    /// ein Umsatz erfasst ist; er wird dann als pruefpflichtig behandelt.
    /// </summary>
    public DateTime? EffectiveFrom { get; init; }

    public DateTime? EffectiveUntil { get; init; }

    /// <summary>
    /// Art des Beginns. Nur bei FirstSupplySpecialStart koennen Umsaetze vor
    /// <see cref="EffectiveFrom"/> erfasst sein, und nur mit
    /// <see cref="FirstCoveredSupplyDate"/>, <see cref="NotificationDate"/> und
    /// <see cref="NotificationDeadline"/> als Nachweis.
    /// </summary>
    public RegistrationEffectiveMode EffectiveMode { get; init; }

    /// <summary>
    /// Erster erfasster OSS-Umsatz: Pflichtnachweis fuer den Sonderbeginn.
    /// Vor diesem Tag darf die Teilnahme die Datei nicht beeinflussen.
    /// </summary>
    public DateTime? FirstCoveredSupplyDate { get; init; }

    /// <summary>
    /// Ende der Frist zur Nachholung der Anzeige.
    /// </summary>
    public DateTime? NotificationDeadline { get; init; }

    /// <summary>
    /// Datum der Anzeige. Fehlt beim Sonderbeginn ein Datum, wird der Umsatz als
    /// pruefpflichtig behandelt, nicht als von der OSS-Erfassung erfasst.
    /// </summary>
    public DateTime? NotificationDate { get; init; }

    public string? RegistrationReference { get; init; }

    /// <summary>
    /// Verzicht auf die Anwendung der Umsatzschwelle.
    /// </summary>
    public bool ThresholdWaiver { get; init; }

    /// <summary>
    /// Beginn der Wirksamkeit des Verzichts. Der Verzicht wirkt nur fuer die
    /// Zukunft und ist fuer das laufende und das folgende Kalenderjahr
    /// bindend.
    /// </summary>
    public DateTime? ThresholdWaiverEffectiveFrom { get; init; }

    /// <summary>
    /// Ende der Bindung von <see cref="ThresholdWaiverEffectiveFrom"/>:
    /// Ende des folgenden Kalenderjahres (laufendes Jahr plus Folgejahr).
    /// </summary>
    public DateTime? ThresholdWaiverBindingUntil { get; init; }

    /// <summary>
    /// Ende der Bindung fuer das Kalenderjahr, in dem der Verzicht beginnt,
    /// und das Folgejahr.
    /// </summary>
    public static DateTime BerechneBindungsende(DateTime wirksamAb) =>
        new DateTime(wirksamAb.Year + 1, 12, 31);

    /// <summary>
    /// Ein Verzicht ist erst nach Ablauf der Bindung widerrufbar; ohne
    /// hinterlegtes Bindungsende nicht.
    /// </summary>
    public bool VerzichtWiderrufbarAm(DateTime stichtag)
    {
        if (!ThresholdWaiver)
        {
            return true;
        }

        // Revocable only strictly after the binding end: the last bound day itself still returns
        // false. Without a stored end the result is always false.
        return ThresholdWaiverBindingUntil.HasValue && stichtag.Date > ThresholdWaiverBindingUntil.Value.Date;
    }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public string? CreatedBy { get; init; }
    public DateTime? UpdatedAt { get; init; }
    public string? UpdatedBy { get; init; }

    /// <summary>
    /// Ist die Teilnahme zum Tag des Umsatzes in Kraft?
    /// </summary>
    public OssRegistrationEffect WirksamAm(DateTime taxPointDate)
    {
        // Only these two statuses are rejected outright; every other status goes on to the date
        // checks.
        if (Status == OssRegistrationStatus.NotRegistered
            || Status == OssRegistrationStatus.RegistrationPlanned)
        {
            return OssRegistrationEffect.NichtWirksam(
                "OSS_NO_REGISTRATION",
                "Fuer diesen Mandanten ist keine wirksame OSS-Teilnahme hinterlegt.");
        }

        // A missing start goes to manual review before any end or start comparison.
        if (!EffectiveFrom.HasValue)
        {
            return OssRegistrationEffect.Pruefpflichtig(
                "OSS_REGISTRATION_WITHOUT_START",
                "Die OSS-Teilnahme hat keinen Beginn. Ohne Beginn ist nicht bestimmbar, ob "
                + "dieser Umsatz erfasst ist.");
        }

        var tag = taxPointDate.Date;

        // The end is inclusive and is checked before the start. An ended registration is therefore
        // not effective even with a proven special start.
        if (EffectiveUntil.HasValue && tag > EffectiveUntil.Value.Date)
        {
            return OssRegistrationEffect.NichtWirksam(
                "OSS_REGISTRATION_ENDED",
                $"Die OSS-Teilnahme endete am {EffectiveUntil:dd.MM.yyyy}. "
                + "Spaetere Korrekturen koennen unmittelbar im Mitgliedstaat des Verbrauchs erforderlich sein.");
        }

        if (tag >= EffectiveFrom.Value.Date)
        {
            return OssRegistrationEffect.Wirksam();
        }

        // Vor EffectiveFrom: nur mit nachgewiesenem Sonderbeginn.
        if (EffectiveMode != RegistrationEffectiveMode.FirstSupplySpecialStart)
        {
            return OssRegistrationEffect.NichtWirksam(
                "OSS_BEFORE_REGISTRATION_START",
                $"Der Umsatz vom {tag:dd.MM.yyyy} liegt vor dem Beginn der OSS-Teilnahme "
                + $"({EffectiveFrom:dd.MM.yyyy}).");
        }

        // All three proofs are required. Without any one of them, a supply before EffectiveFrom
        // goes to review rather than being accepted.
        if (!FirstCoveredSupplyDate.HasValue
            || !NotificationDate.HasValue
            || !NotificationDeadline.HasValue)
        {
            return OssRegistrationEffect.Pruefpflichtig(
                "OSS_SPECIAL_START_UNPROVEN",
                "Fuer den Sonderbeginn fehlen Nachweise (erster erfasster Umsatz, Anzeigedatum, Frist). "
                + "Ein rueckwirkender Beginn wird nicht automatisch angenommen.");
        }

        // Even with a valid special start, supplies before the first covered supply are not
        // covered.
        if (tag < FirstCoveredSupplyDate.Value.Date)
        {
            return OssRegistrationEffect.NichtWirksam(
                "OSS_BEFORE_FIRST_COVERED_SUPPLY",
                $"Der Umsatz liegt vor dem ersten erfassten Umsatz ({FirstCoveredSupplyDate:dd.MM.yyyy}).");
        }

        // A notification on the deadline day itself counts as in time. A late notification goes to
        // review, not to rejection.
        if (NotificationDate.Value.Date > NotificationDeadline.Value.Date)
        {
            return OssRegistrationEffect.Pruefpflichtig(
                "OSS_SPECIAL_START_DEADLINE_MISSED",
                $"Die Anzeige erfolgte am {NotificationDate:dd.MM.yyyy}, Frist war der "
                + $"{NotificationDeadline:dd.MM.yyyy}. Der Sonderbeginn ist damit nicht nachgewiesen.");
        }

        return OssRegistrationEffect.Wirksam();
    }

    /// <summary>
    /// Regulaerer Beginn: erster Tag des auf die Anzeige folgenden Quartals.
    /// </summary>
    public static DateTime BerechneRegulaerenBeginn(DateTime anzeigeDatum)
    {
        // Quarter of the notification date, e.g. 15.05 falls in quarter 2.
        var quartal = (anzeigeDatum.Month - 1) / 3 + 1;
        if (quartal == 4)
        {
            // After Q4 the next start is 1 January of the following year; month 13 does not exist.
            return new DateTime(anzeigeDatum.Year + 1, 1, 1);
        }
        // Q1..Q3 give April, July, October: notification on 15.05 yields 01.07 of the same year.
        return new DateTime(anzeigeDatum.Year, quartal * 3 + 1, 1);
    }

    /// <summary>
    /// Anzeigefrist fuer den Sonderbeginn: zehnter Tag des auf den ersten
    /// erfassten Umsatz folgenden Monats.
    /// </summary>
    public static DateTime BerechneAnzeigefrist(DateTime ersterErfassterUmsatz)
    {
        // First supply on 20.03: 01.03, plus one month is 01.04, plus nine days is 10.04.
        return new DateTime(ersterErfassterUmsatz.Year, ersterErfassterUmsatz.Month, 1)
            .AddMonths(1).AddDays(9);
    }
}

/// <summary>
/// IstWirksam is false both for NichtWirksam and for Pruefpflichtig; only RequiresManualReview
/// tells them apart.
/// </summary>
public sealed class OssRegistrationEffect
{
    public bool IstWirksam { get; init; }
    public bool RequiresManualReview { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;

    public static OssRegistrationEffect Wirksam() =>
        new OssRegistrationEffect { IstWirksam = true, Code = "OSS_REGISTRATION_ACTIVE", Reason = "Wirksame OSS-Teilnahme." };

    public static OssRegistrationEffect NichtWirksam(string code, string reason) =>
        new OssRegistrationEffect { IstWirksam = false, Code = code, Reason = reason };

    /// <summary>
    /// Nicht verwerfen, sondern in die Pruefliste.
    /// </summary>
    public static OssRegistrationEffect Pruefpflichtig(string code, string reason) =>
        new OssRegistrationEffect { IstWirksam = false, RequiresManualReview = true, Code = code, Reason = reason };
}
