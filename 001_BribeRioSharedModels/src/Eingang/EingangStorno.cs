/*
 * Immutable requests to cancel, reactivate or delete one incoming process, each holding its id, an
 * expected row version and an optional employee id; only cancellation adds a reason.
 */
namespace BribeRio.SharedModels.Eingang;

public sealed record EingangStornoRequest(
    int EingangsvorgangId,
    long ErwarteteRowVersion,
    string? Grund,
    int? ErstelltVonMitarbeiterId);

public sealed record EingangReaktivierungRequest(
    int EingangsvorgangId,
    long ErwarteteRowVersion,
    int? ErstelltVonMitarbeiterId);

public sealed record EingangLoeschRequest(
    int EingangsvorgangId,
    long ErwarteteRowVersion,
    int? ErstelltVonMitarbeiterId);
