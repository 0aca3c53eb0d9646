/*
 * Immutable record of six strings describing one design entry, compared by value.
 */
namespace BribeRio.SharedModels.Vorlagen;

public sealed record VorlagenDesign(
    string Schluessel,
    string Name,
    string Art,
    string Schrift,
    string Akzent,
    string Beschreibung);
