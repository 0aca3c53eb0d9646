/*
 * Defines two requests. The first applies a payment to a list of document ids, with defaults for
 * date source and account. The second reverses a run identified by a Guid.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

public sealed record EingangsbelegZahlungAuftrag
{
    public required IReadOnlyList<int> BelegIds { get; init; } = System.Array.Empty<int>();

    /// <summary>
    /// Defaults to "beleg" (DatumBeleg), one of the three Datumsquellen.
    /// </summary>
    public string? Datum { get; init; } = EingangsbelegZahlungKi.DatumBeleg;

    public System.DateTime? FestesDatum { get; init; }

    public string? Zahlungsart { get; init; }

    /// <summary>
    /// Defaults to "auto" (KontoAuto).
    /// </summary>
    public string? Konto { get; init; } = EingangsbelegZahlungKi.KontoAuto;

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool NurVorschau { get; init; }

    public string? Anlass { get; init; }
}

public sealed record EingangsbelegZahlungZurueckAuftrag
{
    /// <summary>
    /// Required, so the run id can never be left out.
    /// </summary>
    public required System.Guid LaufId { get; init; }

    public required IReadOnlyList<int> BelegIds { get; init; } = System.Array.Empty<int>();
}
