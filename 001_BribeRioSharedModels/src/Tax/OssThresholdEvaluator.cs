/*
 * Decides for one supply whether the 10,000 EUR exception of §3c Abs. 4 UStG still applies or the
 * destination principle governs. It takes the company's threshold state, the supply type and the
 * supply's net amount, and runs a fixed chain of checks in this order: supply type, waiver,
 * establishment, previous year, reliability of the previous year, current year, and finally this
 * supply. The first check that matches returns a filled OssThresholdEvaluation. The order of
 * checks decides the result whenever several conditions hold at once. SchwelleBereitsGerissen
 * repeats the decisive conditions for the branch where the supply does not count toward the
 * threshold.
 */
using System;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Prüfung der 10.000-EUR-Ausnahme nach §3c Abs. 4 UStG.
///
/// <para>Fachlicher Kern: bereits der Umsatz, mit dem die Grenze überschritten wird, ist nach dem
/// Bestimmungslandprinzip zu behandeln. Ein nicht belastbarer Vorjahreswert führt nicht zur
/// Umbuchung auf die Ursprungssteuer, sondern zur manuellen Prüfung.</para>
/// </summary>
public static class OssThresholdEvaluator
{
    /// <summary>
    /// All threshold comparisons below use strict greater-than, so a turnover of exactly 10,000.00
    /// EUR still counts as not exceeded.
    /// </summary>
    public const decimal ThresholdEur = 10000m;

    public static OssThresholdEvaluation Evaluate(
        OssThresholdState state,
        OssSupplyType supplyType,
        decimal netAmountEur)
    {
        // A null state is rejected up front, because every branch reads from it.
        if (state is null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        // Per OssThresholdState, this is the current-year turnover without the supply being
        // judged, so it serves as the value before this transaction.
        var gejahrt = state.RelevantTurnoverCurrentYear;

        // Umsätze, die nicht zur Schwellenumsatzgrenze zählen
        // (siehe OssSupplyTypeInfo.CountsTowardThreshold).
        if (!OssSupplyTypeInfo.CountsTowardThreshold(supplyType))
        {
            // This result gives no amount. The flag comes from SchwelleBereitsGerissen, which does
            // not look at PreviousYearIsReliable; an unreliable previous year leads to review unless
            // that flag is already set.
            return new OssThresholdEvaluation
            {
                Status = OssThresholdStatus.NotRelevant,
                AppliesDestinationPrinciple = SchwelleBereitsGerissen(state),
                RequiresManualReview = !state.PreviousYearIsReliable && !SchwelleBereitsGerissen(state),
                TurnoverBeforeThresholdTransaction = gejahrt,
                ThresholdTransactionAmount = 0m,
                TurnoverAfterThresholdTransaction = gejahrt,
                Code = "OSS_THRESHOLD_NOT_RELEVANT",
                Reason = $"Umsatzart {supplyType} zaehlt nicht in die 10.000-EUR-Grenze des §3c Abs. 4 UStG. " +
                         "Ob sie ueber Union-OSS gemeldet werden kann, ist davon unabhaengig."
            };
        }

        // This is computed only after the supply-type check, so supply types that do not count
        // never add their amount. For example, 9,500 + 600 gives 10,100.
        var danach = gejahrt + netAmountEur;

        // A waiver forces the destination principle regardless of any turnover, so it is checked
        // before the establishment and both years.
        if (state.WaiverActive)
        {
            return new OssThresholdEvaluation
            {
                Status = OssThresholdStatus.WaiverActive,
                AppliesDestinationPrinciple = true,
                TurnoverBeforeThresholdTransaction = gejahrt,
                ThresholdTransactionAmount = netAmountEur,
                TurnoverAfterThresholdTransaction = danach,
                Code = "OSS_THRESHOLD_WAIVER",
                Reason = "Auf die 10.000-EUR-Ausnahme wurde verzichtet (§3c Abs. 4 Satz 2 UStG); es gilt " +
                         "unabhaengig vom Umsatz das Bestimmungslandprinzip."
            };
        }

        // Being established in more than one member state rules out the exception for every
        // supply, including the first one of the year.
        if (!state.EstablishedInOnlyOneMemberState)
        {
            return new OssThresholdEvaluation
            {
                Status = OssThresholdStatus.NotApplicable,
                AppliesDestinationPrinciple = true,
                TurnoverBeforeThresholdTransaction = gejahrt,
                ThresholdTransactionAmount = netAmountEur,
                TurnoverAfterThresholdTransaction = danach,
                Code = "OSS_THRESHOLD_NOT_APPLICABLE",
                Reason = "Die Ausnahme setzt Ansaessigkeit in nur einem Mitgliedstaat voraus. " +
                         "Diese Voraussetzung ist nicht erfuellt."
            };
        }

        // Vorjahr: die Grenze darf im vorangegangenen Kalenderjahr nicht überschritten sein
        // (§3c Abs. 4 UStG).
        if (state.RelevantTurnoverPreviousYear > ThresholdEur)
        {
            // This check runs before the reliability check. A recorded previous-year value above
            // the threshold therefore decides the case even when PreviousYearIsReliable is false.
            return new OssThresholdEvaluation
            {
                Status = OssThresholdStatus.ExceededPreviousYear,
                AppliesDestinationPrinciple = true,
                TurnoverBeforeThresholdTransaction = gejahrt,
                ThresholdTransactionAmount = netAmountEur,
                TurnoverAfterThresholdTransaction = danach,
                Code = "OSS_THRESHOLD_PREVIOUS_YEAR_EXCEEDED",
                Reason = $"Der schwellenrelevante Umsatz des Vorjahres betrug {state.RelevantTurnoverPreviousYear:N2} EUR " +
                         $"und lag damit ueber {ThresholdEur:N0} EUR. Die Ausnahme greift bereits ab dem ersten " +
                         "relevanten Umsatz des laufenden Jahres nicht."
            };
        }

        // Reached only when the previous-year value is at most 10,000. Because this check comes
        // before the current-year checks, an unreliable previous year returns Unknown even when
        // the current year already exceeds the threshold.
        if (!state.PreviousYearIsReliable)
        {
            // AppliesDestinationPrinciple is false here only because the answer is undetermined.
            // RequiresManualReview is the flag callers must act on.
            return new OssThresholdEvaluation
            {
                Status = OssThresholdStatus.Unknown,
                AppliesDestinationPrinciple = false,
                RequiresManualReview = true,
                TurnoverBeforeThresholdTransaction = gejahrt,
                ThresholdTransactionAmount = netAmountEur,
                TurnoverAfterThresholdTransaction = danach,
                Code = "OSS_THRESHOLD_PREVIOUS_YEAR_UNKNOWN",
                Reason = "Der schwellenrelevante Vorjahresumsatz ist nicht belastbar hinterlegt. Ob die " +
                         "10.000-EUR-Ausnahme greift, laesst sich damit nicht entscheiden; " +
                         "ein Wert von 0 EUR wird ausdruecklich nicht unterstellt."
            };
        }

        // Here the turnover had already passed the threshold before this supply, so
        // ThresholdExceededByThisTransaction stays false.
        if (gejahrt > ThresholdEur)
        {
            return new OssThresholdEvaluation
            {
                Status = OssThresholdStatus.AlreadyExceededCurrentYear,
                AppliesDestinationPrinciple = true,
                TurnoverBeforeThresholdTransaction = gejahrt,
                ThresholdTransactionAmount = netAmountEur,
                TurnoverAfterThresholdTransaction = danach,
                Code = "OSS_THRESHOLD_ALREADY_EXCEEDED",
                Reason = $"Der schwellenrelevante Umsatz des laufenden Jahres betrug bereits {gejahrt:N2} EUR " +
                         $"und lag ueber {ThresholdEur:N0} EUR."
            };
        }

        // Example: a turnover of 9,500 plus 600 gives 10,100, which is above 10,000 and lands
        // here. A turnover of 9,400 plus 600 gives exactly 10,000, which is not above the
        // threshold and falls through to BelowThreshold.
        if (danach > ThresholdEur)
        {
            // Erst dieser Umsatz überschreitet die Grenze: bereits er und alle späteren Umsätze
            // des laufenden Jahres sind nach dem Bestimmungslandprinzip zu behandeln.
            return new OssThresholdEvaluation
            {
                Status = OssThresholdStatus.ExceededByThisTransaction,
                AppliesDestinationPrinciple = true,
                ThresholdExceededByThisTransaction = true,
                TurnoverBeforeThresholdTransaction = gejahrt,
                ThresholdTransactionAmount = netAmountEur,
                TurnoverAfterThresholdTransaction = danach,
                Code = "OSS_THRESHOLD_EXCEEDED_BY_THIS",
                Reason = $"Mit diesem Umsatz steigt der schwellenrelevante Jahresumsatz von {gejahrt:N2} EUR " +
                         $"auf {danach:N2} EUR und ueberschreitet {ThresholdEur:N0} EUR. Bereits dieser Umsatz " +
                         "ist nach dem Bestimmungslandprinzip zu behandeln."
            };
        }

        // Both years are at most 10,000 and the previous year is reliable, so the exception holds
        // and RequiresManualReview keeps its default of false.
        return new OssThresholdEvaluation
        {
            Status = OssThresholdStatus.BelowThreshold,
            AppliesDestinationPrinciple = false,
            TurnoverBeforeThresholdTransaction = gejahrt,
            ThresholdTransactionAmount = netAmountEur,
            TurnoverAfterThresholdTransaction = danach,
            Code = "OSS_THRESHOLD_BELOW",
            Reason = $"Vorjahr {state.RelevantTurnoverPreviousYear:N2} EUR und laufendes Jahr {danach:N2} EUR " +
                     $"liegen beide nicht ueber {ThresholdEur:N0} EUR; die Ausnahme des §3c Abs. 4 UStG greift."
        };
    }

    /// <summary>
    /// True when the waiver, multi-state establishment, previous-year turnover or current-year
    /// turnover alone already rules out the exception, regardless of the supply being judged.
    /// Unlike Evaluate, the current-year check here is not gated by PreviousYearIsReliable.
    /// </summary>
    private static bool SchwelleBereitsGerissen(OssThresholdState state)
        => state.WaiverActive ||
           !state.EstablishedInOnlyOneMemberState ||
           state.RelevantTurnoverPreviousYear > ThresholdEur ||
           state.RelevantTurnoverCurrentYear > ThresholdEur;
}
