/*
 * Shared guard code and exception types for the Eingang repositories. The static checks run before
 * any repository work and throw ArgumentException, ArgumentOutOfRangeException or
 * InvalidOperationException when an input breaks a rule. Both custom exceptions derive from
 * InvalidOperationException, so a handler catching that base type also catches the plain
 * InvalidOperationExceptions thrown by PruefeMutation.
 */
namespace BribeRio.SharedModels.Eingang;

/// <summary>
/// Ausnahme für einen zwischenzeitlich geänderten Eingangsvorgang.
/// </summary>
public sealed class EingangConcurrencyException : InvalidOperationException
{
    public EingangConcurrencyException()
        : base("Der Eingangsvorgang wurde zwischenzeitlich geändert.")
    {
    }

    public EingangConcurrencyException(string message) : base(message)
    {
    }

    public EingangConcurrencyException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Fachliche Abweisung einer Eingangsoperation.
/// </summary>
public sealed class EingangRegelException : InvalidOperationException
{
    public EingangRegelException(string message) : base(message)
    {
    }

    public EingangRegelException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Optional and init-only; it stays null unless the thrower supplies a key.
    /// </summary>
    public string? TextSchluessel { get; init; }
}

/// <summary>
/// Gemeinsame Eingabeprüfungen für die Eingangs-Repositorys.
/// </summary>
public static class EingangRepositoryVertrag
{
    public static int[] PruefeWerkstattfreigabeIds(IReadOnlyCollection<int> reparaturIds)
    {
        ArgumentNullException.ThrowIfNull(reparaturIds);
        // Non-positive ids are rejected before deduplication, so a single 0 fails the whole call.
        if (reparaturIds.Any(id => id <= 0))
            throw new ArgumentOutOfRangeException(nameof(reparaturIds), "Serviceauftrag-IDs müssen positiv sein.");

        var eindeutig = reparaturIds.Distinct().ToArray();
        // The 500 limit applies to distinct ids: 600 entries with 400 distinct values pass. An
        // empty collection returns an empty array.
        if (eindeutig.Length > 500)
            throw new ArgumentOutOfRangeException(
                nameof(reparaturIds),
                "Es dürfen höchstens 500 Serviceaufträge gemeinsam geprüft werden.");
        return eindeutig;
    }

    public static EingangMutationskontext PruefeMutation(
        EingangMutationskontext mutation,
        int aktiveFirmaId,
        EingangOperationTyp erwarteteOperation,
        EingangHistorieObjektTyp erwarteterZieltyp,
        int? erwarteteZielId = null)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        // The general workflow checks run first, before the company and target comparisons below.
        EingangIdempotenzLogik.PruefeWorkflowMutation(mutation, null);

        // A value of 0 or below means that no company is selected.
        if (aktiveFirmaId <= 0)
            throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
        if (mutation.FirmaId != aktiveFirmaId)
            throw new InvalidOperationException("Die Mutation gehört nicht zur aktiven Firma.");
        // All three must match. ZielObjektId is compared as a nullable value, so an expected null
        // needs a null on the mutation, and 5 against null fails.
        if (mutation.OperationTyp != erwarteteOperation ||
            mutation.ZielObjektTyp != erwarteterZieltyp ||
            mutation.ZielObjektId != erwarteteZielId)
        {
            throw new InvalidOperationException(
                "Operationstyp, Zielobjekttyp oder Zielobjekt-ID passen nicht zur Repositorymethode.");
        }

        // Returns the same instance so that the caller can continue with it in one expression.
        return mutation;
    }

    public static void PruefePagination(int limit, int offset)
    {
        // Both bounds are inclusive, so 1 and 500 pass while 0 and 501 throw. An offset of 0 is
        // allowed.
        if (limit is < 1 or > 500)
            throw new ArgumentOutOfRangeException(nameof(limit), "Limit muss zwischen 1 und 500 liegen.");
        if (offset < 0)
            throw new ArgumentOutOfRangeException(nameof(offset), "Offset darf nicht negativ sein.");
    }

    public static void PruefeUtc(DateTime? zeitpunkt, string parameterName)
    {
        // Null passes. A Local or Unspecified Kind is rejected even when the clock value is
        // actually UTC.
        if (zeitpunkt.HasValue && zeitpunkt.Value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Der Zeitpunkt muss UTC sein.", parameterName);
    }
}
