/*
 * Immutable request and reply records for opening a check on one invoice or a file over several
 * invoices, plus the reply to a prepare step. Each reply pairs a success flag with a Grund string
 * and echoes back the identifiers it handled. String and list properties default to empty values,
 * so an unset property is never null.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

public sealed record MahnVorbereitenAntwort
{
    public bool Verfuegbar { get; init; }
    public string Grund { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so a reply built without Zeilen can still be enumerated.
    /// </summary>
    public IReadOnlyList<MahnVorbereitenZeile> Zeilen { get; init; } = Array.Empty<MahnVorbereitenZeile>();
}

public sealed record MahnPruefungOeffnenAuftrag
{
    public int FirmaId { get; init; }
    public Guid BenutzerId { get; init; }
    public int RechnungId { get; init; }
    /// <summary>
    /// Nullable, so a request may leave Stufe unset, and the reply carries it back as nullable too.
    /// </summary>
    public int? Stufe { get; init; }
}

public sealed record MahnPruefungOeffnenAntwort
{
    public bool Geoeffnet { get; init; }
    public string Grund { get; init; } = "";
    public int RechnungId { get; init; }
    public int? Stufe { get; init; }
    public string Stand { get; init; } = "";
}

public sealed record MahnAkteOeffnenAuftrag
{
    public int FirmaId { get; init; }
    public Guid BenutzerId { get; init; }
    public IReadOnlyList<int> RechnungIds { get; init; } = Array.Empty<int>();
    public int? KundeId { get; init; }
}

public sealed record MahnAkteOeffnenAntwort
{
    public bool Geoeffnet { get; init; }
    public string Grund { get; init; } = "";
    public int? KundeId { get; init; }
    public IReadOnlyList<int> RechnungIds { get; init; } = Array.Empty<int>();
    /// <summary>
    /// A plain count carried next to RechnungIds, not a list of ids.
    /// </summary>
    public int FremdeRechnungen { get; init; }
}
