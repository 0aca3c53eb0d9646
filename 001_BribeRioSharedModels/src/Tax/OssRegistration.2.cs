using System;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Umsatzsteuer-Sonderverfahren, für das der Mandant am OSS-Verfahren teilnimmt.
/// </summary>
public enum SpecialVatScheme
{
    /// <summary>Union-OSS nach §18 Abs. 4 UStG / Art. 369a ff. MwStSystRL.</summary>
    OssUnion,

    /// <summary>Import-One-Stop-Shop nach Art. 369zb ff. MwStSystRL.</summary>
    Ioss,

    /// <summary>Nicht-Union-OSS nach §18 Abs. 4g UStG.</summary>
    OssNonUnion
}

/// <summary>
/// Stellen der Teilnahme im Verhältnis zum Mandanten und zu seinen relevanten Umsätzen.
/// </summary>
public enum OssRegistrationStatus
{
    Inactive,
    Registered,
    Active,
    Suspended,
    Ended,
    Cancelled
}

/// <summary>
/// Art der Wirksamkeit des OSS-Beginns eines Mandanten.
/// </summary>
public enum RegistrationEffectiveMode
{
    /// <summary>
    /// Regulärer Beginn eines Besteuerungszeitraums (§18 Abs. 4c UStG): Anzeige im Laufzeitquartal,
    /// Teilnahme an den Umsätzen ab dem Beginn des nächsten Besteuerungszeitraums.
    /// </summary>
    Regular,

    /// <summary>
    /// Sonderregelung (§18 Abs. 4 Satz 5 UStG): Anzeige bis zum 10. Tag nach Ablauf des Monats des
    /// ersten relevanten Umsatzes. Ohne Nachweis der Fristwahrung wird
    /// der Beginn nicht rückwirkend angenommen — stattdessen erfolgt eine Prüfungsflagge.
    /// </summary>
    FirstSupplySpecialStart
}

/// <summary>
/// Order to Cash — Stammdaten zur Teilnahme am OSS-Verfahren eines Mandanten.
///
/// <para><b>Rechtliche Grundlage.</b> Die Teilnahme an der besonderen Besteuerung ist eine
/// mandanten- und — bei Union-OSS und IOSS — <b>EU-einheitliche</b> Entscheidung. Eine
/// Teilnahme nur in einem einzelnen Mitgliedstaat existiert nicht (Art. 369d, Art. 369q
/// MwStSystRL); entsprechend modelliert dieses Objekt die Teilnahme einmal je Mandant und
/// Verfahren, nicht je Niederlassung.</para>
///
/// <para><b>Zeitbezug.</b> Eine Umsatzmeldung trägt einen Besteuerungszeitraum. Ob ein einzelner
/// Umsatz in diesen Zeitraum fällt, richtet sich nach dem <i>Leistungsdatum</i> und den hier
/// hinterlegten Wirkzeitpunkten — nie nach dem Abgabedatum. Ein Umsatz wird nicht
/// „in der Meldung" wirksam erfasst.</para>
///
/// <para><b>Kein stiller Default.</b> Fehlt ein Beginn, wird der Umsatz markiert statt die
/// Entstehung der Registrierung zu unterstellen. Eine manuell geprüfte Umbuchung ist revisionssicher
/// zu protokollieren und zu begründen (§146 AO, GoBD — Unveränderbarkeit, Nachvollziehbarkeit).
/// </para>
/// </summary>
public sealed class OssRegistration
{
    public int Id { get; init; }

    /// <summary>Mandant — jede Abfrage muss auf diesen Wert gefiltert werden (RLS-Muster des Schemas).</summary>
    public int CompanyId { get; init; }

    public SpecialVatScheme Scheme { get; init; } = SpecialVatScheme.OssUnion;

    /// <summary>
    /// USt-IdNr./VAT-ID im Identifikationsmitgliedstaat.
    /// </summary>
    public string VatId { get; init; }

    /// <summary>Mitgliedstaat der ermächtigenden Verwaltung, z. B. <c>DE</c>.</summary>
    public string MemberStateOfIdentification { get; init; } = "DE";

    public OssRegistrationStatus Status { get; init; }

    /// <summary>Datum der Verwaltungsentscheidung — nur Information, für die Wirksamkeit nicht maßgeblich.</summary>
    public DateTime? RegistrationDate { get; init; }

    /// <summary>
    /// Beginn der Teilnahme für Umsätze. <c>null</c> ist ein gültiger Ist-Zustand (nicht gesetzt oder
    /// noch nicht ermittelt) und wird nicht als „ab immer" interpretiert.
    /// </summary>
    public DateTime? EffectiveFrom { get; init; }

    public DateTime? EffectiveUntil { get; init; }

    /// <summary>Rechtsgrundlage des Beginns — entscheidet darüber, wie spät angezeigt wurde wirksam wird.</summary>
    public RegistrationEffectiveMode EffectiveMode { get; init; }

    /// <summary>
    /// Erster mit der OSS-Identifikationsnummer versehener Umsatz — Grundlage der Sonderregelung und
    /// der Anzeigefrist. Ohne diesen Nachweis ist ein rückwirkender Sonderbeginn nicht belegt.
    /// </summary>
    public DateTime? FirstCoveredSupplyDate { get; init; }

    /// <summary>Spätester Anzeigepunkt (10. Tag nach Ablauf des Monats des ersten Umsatzes). <c>null</c> = unbekannt.</summary>
    public DateTime? NotificationDeadline { get; init; }

    /// <summary>Tatsächliches Anzeigedatum. <c>null</c> = unbekannt oder noch nicht erfolgt.</summary>
    public DateTime? NotificationDate { get; init; }

    public string? RegistrationReference { get; init; }

    /// <summary><c>true</c>, wenn die Teilnahme über das BZSt registriert wurde.</summary>
    public bool RegisteredThroughBzst { get; init; } = true;

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public string? CreatedBy { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public string? UpdatedBy { get; init; }

    /// <summary>
    /// <c>true</c>, wenn auf die 10.000-EUR-Ausnahme des §3c Abs. 4 UStG verzichtet wurde.
    /// Ein Verzicht führt dazu, dass bereits der erste Umsatz nach dem Ort des Verbrauchs zu bestimmen ist.
    /// </summary>
    public bool ThresholdWaiver { get; init; }

    /// <summary>Beginn der Bindungsfrist, an dem der <see cref="ThresholdWaiver"/> erklärt wurde.</summary>
    public DateTime? ThresholdWaiverEffectiveFrom { get; init; }

    /// <summary>Ende der Bindung des Verzichts.</summary>
    public DateTime? ThresholdWaiverBindingUntil { get; init; }

    /// <summary>
    /// Berechnet das Bindungsende eines Verzichts: zwei Kalenderjahre ab dem erklärten Zeitpunkt,
    /// d. h. bis zum 31. Dezember des Folgejahres.
    /// </summary>
    public static DateTime BerechneBindungsende(DateTime wirksamAb)
        => new DateTime(wirksamAb.Year + 1, 12, 31);

    /// <summary>
    /// Ist der Verzicht zum Stichtag widerrufbar? Erst <b>nach</b> Ablauf der Bindung.
    /// </summary>
    public bool VerzichtWiderrufbarAm(DateTime stichtag)
        => !ThresholdWaiver || (ThresholdWaiverBindingUntil.HasValue && stichtag.Date > ThresholdWaiverBindingUntil.Value.Date);

    /// <summary>
    /// Ob die Teilnahme zum Leistungsdatum wirksam ist.
    ///
    /// <para>Liegt das Leistungsdatum vor dem hinterlegten Beginn, ist der Umsatz
    /// <i>nicht</i> zu erfassen — die Leistung bleibt als Inlandsumsatz steuerpflichtig.</para>
    ///
    /// <para>Die Sonderregelung (§18 Abs. 4 Satz 5 UStG) verlegt den Beginn rückwirkend auf den
    /// ersten erfassten Umsatz, sofern die Anzeigefrist nachweislich gewahrt ist.</para>
    /// </summary>
    public OssRegistrationEffect WirksamAm(DateTime taxPointDate)
    {
        // Only Inactive and Registered are rejected by status here. Suspended, Ended and Cancelled
        // fall through, so their outcome depends on the effective dates alone.
        if (Status is OssRegistrationStatus.Inactive or OssRegistrationStatus.Registered)
        {
            return OssRegistrationEffect.NichtWirksam(
                "OSS_NO_REGISTRATION",
                "Fuer diesen Mandanten ist keine wirksame OSS-Teilnahme hinterlegt.");
        }

        // This check must come before any date comparison, because EffectiveFrom.Value is read
        // further down. A missing start is flagged for review rather than treated as valid from
        // any date.
        if (EffectiveFrom is null)
        {
            return OssRegistrationEffect.Pruefpflichtig(
                "OSS_REGISTRATION_WITHOUT_START",
                "Die OSS-Teilnahme hat keinen Beginn. Ohne Beginn ist nicht bestimmbar, ob dieser Umsatz erfasst ist.");
        }

        // Only the calendar day counts from here on. A supply at any time on the start day
        // compares equal to EffectiveFrom and is covered.
        var tag = taxPointDate.Date;

        // The end check runs before the start check, so a supply after EffectiveUntil is
        // NichtWirksam even when the special start would otherwise apply. The end day itself is
        // still covered, because the comparison is strict.
        if (EffectiveUntil.HasValue && tag > EffectiveUntil.Value.Date)
        {
            return OssRegistrationEffect.NichtWirksam(
                "OSS_REGISTRATION_ENDED",
                $"Die OSS-Teilnahme endete am {EffectiveUntil:dd.MM.yyyy}. " +
                "Spaetere Korrekturen koennen unmittelbar im Mitgliedstaat des Verbrauchs erforderlich sein.");
        }

        // Umsatz im regulären Beginn-Zeitraum oder danach: unstrittig wirksam.
        if (tag >= EffectiveFrom.Value.Date)
        {
            return OssRegistrationEffect.Wirksam();
        }

        // Vor dem Beginn. Nur die Sonderregelung des §18 Abs. 4 Satz 5 UStG kann den Beginn
        // rückwirkend nach vorne verlegen — und nur, wenn die Frist gewahrt und die Identifikations-
        // nummer ab dem ersten Umsatz vergeben war. Fehlt dieser Nachweis, wird der Umsatz markiert,
        // aber NICHT als erfasst behandelt.
        if (EffectiveMode != RegistrationEffectiveMode.FirstSupplySpecialStart)
        {
            // Under Regular mode there is no retroactive start, so a supply before EffectiveFrom
            // is plainly not covered. No review flag is raised.
            return OssRegistrationEffect.NichtWirksam(
                "OSS_BEFORE_REGISTRATION_START",
                $"Der Umsatz vom {tag:dd.MM.yyyy} liegt vor dem Beginn der OSS-Teilnahme " +
                $"({EffectiveFrom:dd.MM.yyyy}).");
        }

        // All three proofs are needed. The later steps dereference FirstCoveredSupplyDate,
        // NotificationDate and NotificationDeadline with .Value, so this guard must stay ahead of
        // them.
        if (FirstCoveredSupplyDate is null || NotificationDate is null || NotificationDeadline is null)
        {
            return OssRegistrationEffect.Pruefpflichtig(
                "OSS_SPECIAL_START_UNPROVEN",
                "Fuer den Sonderbeginn fehlen Nachweise (erster erfasster Umsatz, Anzeigedatum, Frist). " +
                "Ein rueckwirkender Beginn wird nicht automatisch angenommen.");
        }

        // The special start can move coverage back no further than the first covered supply.
        // Earlier supplies stay NichtWirksam rather than going to review.
        if (tag < FirstCoveredSupplyDate.Value.Date)
        {
            return OssRegistrationEffect.NichtWirksam(
                "OSS_BEFORE_FIRST_COVERED_SUPPLY",
                $"Der Umsatz liegt vor dem ersten erfassten Umsatz ({FirstCoveredSupplyDate:dd.MM.yyyy}).");
        }

        // A notification on the deadline day itself is still on time, because only a strictly
        // later day misses it. A missed deadline is flagged for review, not rejected.
        if (NotificationDate.Value.Date > NotificationDeadline.Value.Date)
        {
            return OssRegistrationEffect.Pruefpflichtig(
                "OSS_SPECIAL_START_DEADLINE_MISSED",
                $"Die Anzeige erfolgte am {NotificationDate:dd.MM.yyyy}, Frist war der {NotificationDeadline:dd.MM.yyyy}. " +
                "Der Sonderbeginn ist damit nicht nachgewiesen.");
        }

        // The supply lies between FirstCoveredSupplyDate and EffectiveFrom, and the deadline was
        // kept.
        return OssRegistrationEffect.Wirksam();
    }

    /// <summary>
    /// Regulärer Teilnahmebeginn für eine Anzeige im Quartal <paramref name="anzeigeDatum"/>
    /// (§18 Abs. 4c UStG): Q1→Q2, Q2→Q3, Q3→Q4, Q4→Q1 des Folgejahres.
    /// </summary>
    public static DateTime BerechneRegulaerenBeginn(DateTime anzeigeDatum)
    {
        // This maps months 1–12 to quarters 1–4. For example, month 5 gives (5-1)/3+1 = 2, so
        // participation starts on the first of month 7.
        int quartal = ((anzeigeDatum.Month - 1) / 3) + 1;

        // The fourth quarter is the only case that rolls into the next year. The default arm
        // catches it, because quartal can only be 1–4.
        return quartal switch
        {
            1 => new DateTime(anzeigeDatum.Year, 4, 1),
            2 => new DateTime(anzeigeDatum.Year, 7, 1),
            3 => new DateTime(anzeigeDatum.Year, 10, 1),
            _ => new DateTime(anzeigeDatum.Year + 1, 1, 1)
        };
    }

    /// <summary>
    /// Spätester Anzeigepunkt für die Sonderregelung: der 10. Tag nach Ablauf des Monats,
    /// in dem der erste mit der OSS-Identifikationsnummer versehene Umsatz erbracht wurde.
    /// </summary>
    public static DateTime BerechneAnzeigefrist(DateTime ersterErfassterUmsatz)
    {
        // Normalising to day 1 before AddMonths(1) avoids month-end clamping. December rolls into
        // January of the following year.
        var monatNachUmsatz = new DateTime(
            ersterErfassterUmsatz.Year, ersterErfassterUmsatz.Month, 1).AddMonths(1);
        // Adding nine days to the first of the following month gives its 10th day. For example, a
        // first supply anywhere in month M yields day 10 of month M+1.
        return monatNachUmsatz.AddDays(9);
    }
}

/// <summary>
/// Ergebnis der Prüfung einer Teilnahme zum Leistungsdatum.
///
/// <para>Drei Zustände statt „ja/nein", weil ein fehlender oder unbelegter Beginn weder als
/// „erfasst" noch als „nicht erfasst" behandelt werden darf, ohne dies zu begründen:
/// eine beanstandungsfreie Korrektur muss nachweisbar aus einer aufgedeckten Prüfungsflagge
/// entstanden sein — nicht aus dem stillen Unterstellen einer Registrierung.</para>
/// </summary>
public sealed class OssRegistrationEffect
{
    /// <summary>
    /// This is false for both NichtWirksam and Pruefpflichtig. Callers must check
    /// RequiresManualReview to tell the two apart.
    /// </summary>
    public bool IstWirksam { get; init; }

    /// <summary>
    /// <c>true</c>: der Beginn der Teilnahme ist dem Leistungsdatum nach nicht belegt — der Umsatz
    /// wird NICHT ausgeblendet, sondern ausweisbar markiert.
    /// </summary>
    public bool RequiresManualReview { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Every covered outcome shares this code, so callers cannot tell a regular start from a proven
    /// special start by Code.
    /// </summary>
    public static OssRegistrationEffect Wirksam() => new()
    {
        IstWirksam = true,
        Code = "OSS_REGISTRATION_ACTIVE",
        Reason = "Wirksame OSS-Teilnahme."
    };

    public static OssRegistrationEffect NichtWirksam(string code, string reason) => new()
    {
        IstWirksam = false,
        Code = code,
        Reason = reason
    };

    /// <summary>
    /// IstWirksam stays false here. A flagged supply is not counted as covered until someone
    /// reviews it.
    /// </summary>
    public static OssRegistrationEffect Pruefpflichtig(string code, string reason) => new()
    {
        IstWirksam = false,
        RequiresManualReview = true,
        Code = code,
        Reason = reason
    };
}
