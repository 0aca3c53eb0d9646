/*
 * Pairs a set-up flag with the request rows. The shared NichtEingerichtet instance has the flag
 * false and an empty row list.
 */
using System.Collections.Generic;
using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SqlRepository;
public sealed class BelegAnforderungStand
{
    public bool Eingerichtet { get; init; }

    public IReadOnlyList<BelegAnforderung> Zeilen { get; init; } = System.Array.Empty<BelegAnforderung>();

    public static BelegAnforderungStand NichtEingerichtet { get; } =
        new() { Eingerichtet = false };
}
