/*
 * Bundles what is needed to book one sales document against stock: document and user header data
 * plus its booking lines, set once at creation, with strings and lists defaulting to empty.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Lager.Reservierung;

public sealed class VerkaufsBuchungsAuftrag
{
    public int FirmaId { get; init; }

    public VerkaufsBuchungsModus Modus { get; init; }

    public string BelegTyp { get; init; } = "";

    public string BelegNummer { get; init; } = "";

    public string Referenz { get; init; } = "";

    public string RueckgabeReferenz { get; init; } = "";

    public IReadOnlyList<string> ReferenzenBisher { get; init; } = Array.Empty<string>();

    public string Ursache { get; init; } = "";

    public DateTime DatumUtc { get; init; }

    public Guid VorgangId { get; init; }

    /// <summary>
    /// Nullable, so a booking can carry no user id.
    /// </summary>
    public Guid? BenutzerId { get; init; }

    public string BenutzerName { get; init; } = "";

    public IReadOnlyList<VerkaufsBuchungsZeile> Zeilen { get; init; } =
        Array.Empty<VerkaufsBuchungsZeile>();
}
