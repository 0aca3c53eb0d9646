namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Prüfstand des mandantenweiten Lieferschwellenumsatzes, auf dem eine Umbuchung von der
/// Bestimmungslandlinie (§3c UStG) auf die Ursprungslinie beruht.
///
/// <para><b>Rechtsgrundlage.</b> Übersteigt der schwellenrelevante Umsatz eines Mandanten im
/// vorangegangenen oder im laufenden Kalenderjahr 10.000 EUR, richten sich alle Umsätze nach dem
/// Bestimmungslandprinzip des §3c UStG — auch solche unter 10.000 EUR.</para>
///
/// <para><b>Denkfehler, der hier ausdrücklich nicht wiederholt wird:</b> dass der
/// Vorjahreswert nicht belastbar ermittelt ist, bedeutet <i>nicht</i>, dass er unter der Schwelle liegt.
/// Die Vorbedingung der Ausnahme (§3c Abs. 4 UStG) ist dann <i>offen</i>, und der Zustand muss so
/// zurückgegeben werden (siehe <see cref="PreviousYearIsReliable"/>).</para>
/// </summary>
public sealed class OssThresholdState
{
    /// <summary>Mandant. Steht ohne Mandant nicht fest, ob die Schwelle dieses Mandanten gerissen ist.</summary>
    public int CompanyId { get; init; }

    /// <summary>Bezugsjahr (laufendes Kalenderjahr, in dem der Umsatz zu beurteilen ist).</summary>
    public int Year { get; init; }

    /// <summary>
    /// Schwellenrelevanter Umsatz des <i>Vorjahres</i> (netto, EUR). Nur belastbar, wenn
    /// <see cref="PreviousYearIsReliable"/> gesetzt ist.
    /// </summary>
    public decimal RelevantTurnoverPreviousYear { get; init; }

    /// <summary>
    /// Schwellenrelevanter Umsatz des <i>laufenden</i> Jahres (netto, EUR) ohne den betroffenen Umsatz.
    /// </summary>
    public decimal RelevantTurnoverCurrentYear { get; init; }

    /// <summary>
    /// Die 10.000-EUR-Ausnahme hängt zusätzlich an der Ansässigkeit in nur einem Mitgliedstaat
    /// (§3c Abs. 4 UStG). Eine Ansässigkeit oder dauerhafte Niederlassung in zwei
    /// Mitgliedstaaten schließt die Ausnahme aus — mit der Folge, dass selbst der <b>erste</b>
    /// Umsatz nach dem Ort des Verbrauchs zu bestimmen ist.
    /// </summary>
    public bool EstablishedInOnlyOneMemberState { get; init; } = true;

    /// <summary>
    /// Wurde auf die Ausnahme nach Abs. 4 Satz 1 verzichtet (Abs. 4 Satz 2)? Zur Bindung siehe
    /// <see cref="OssRegistration.BerechneBindungsende"/>. Ein Verzicht führt dazu, dass bereits der
    /// erste Umsatz nach dem Ort des Verbrauchs zu bestimmen ist.
    /// </summary>
    public bool WaiverActive { get; init; }

    /// <summary>
    /// Ist der Vorjahreswert belastbar? Steuert, ob <see cref="RelevantTurnoverPreviousYear"/> als
    /// bereits geprüft gelten darf — ohne diese Angabe wäre ein Wert von 0 ununterscheidbar von
    /// „belegt unter der Schwelle".
    /// </summary>
    public bool PreviousYearIsReliable { get; init; }
}

/// <summary>
/// Ergebnis der Schwellenprüfung für einen konkreten Umsatz (§3c UStG).
///
/// <para>Mehrere Zustände statt „greift / greift nicht", weil ein fehlender Vorjahreswert weder als
/// „unter der Schwelle" noch als „schwellenrelevant" behandelt werden darf, ohne dies zu begründen —
/// eine beanstandungsfreie Umbuchung muss nachweisbar aus einer aufgedeckten Prüfungsflagge
/// entstanden sein (GoBD, Unveränderbarkeit).</para>
/// </summary>
public sealed class OssThresholdEvaluation
{
    /// <summary>
    /// Status says why the exception does or does not apply. Read it together with
    /// RequiresManualReview, because Unknown also reports AppliesDestinationPrinciple as false.
    /// </summary>
    public OssThresholdStatus Status { get; init; }

    /// <summary>
    /// Ist die Ausnahme des §3c Abs. 4 UStG für diesen Umsatz <b>nicht</b> anzuwenden — also das
    /// Bestimmungslandprinzip gilt? `false` bei <see cref="OssThresholdStatus.Unknown"/>: dort ist es
    /// unbestimmt, nicht „nein", und darf nicht als „kein Bestimmungslandprinzip" gelesen werden.
    /// </summary>
    public bool AppliesDestinationPrinciple { get; init; }

    /// <summary>Muss der Umsatz manuell geprüft werden?</summary>
    public bool RequiresManualReview { get; init; }

    /// <summary>Schwellenrelevanter Umsatz vor diesem Umsatz (netto, EUR).</summary>
    public decimal TurnoverBeforeThresholdTransaction { get; init; }

    /// <summary>Betrag dieses Umsatzes, der zum Schwellenumsatz zählt.</summary>
    public decimal ThresholdTransactionAmount { get; init; }

    /// <summary>Schwellenrelevanter Umsatz nach Hinzurechnung dieses Umsatzes.</summary>
    public decimal TurnoverAfterThresholdTransaction { get; init; }

    /// <summary>Überschreitet genau dieser Umsatz die Schwelle (Belegnachweis-Flagge)?</summary>
    public bool ThresholdExceededByThisTransaction { get; init; }

    /// <summary>
    /// Code is a stable key for each outcome, and Reason is the human-readable explanation with the
    /// amounts.
    /// </summary>
    public string Code { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;
}

