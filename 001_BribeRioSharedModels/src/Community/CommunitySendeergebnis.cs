using System.Collections.Generic;

namespace BribeRio.SharedModels.Community;

/// <summary>
/// Ausgang eines Versuchs, einen Beitrag aus einem Auszug heraus anzulegen. Die Darstellung
/// entscheidet, was sie aus <see cref="Art"/> macht.
/// </summary>
public sealed record CommunitySendeErgebnis(
    CommunitySendeArt Art,
    long? ThreadId = null,
    long? PostId = null,
    string Adresse = null,
    string Code = null,
    IReadOnlyList<string> Funde = null,
    System.DateTime? WiederAb = null,
    string Grund = null,
    CommunitySchritt Schritt = CommunitySchritt.Keiner);
