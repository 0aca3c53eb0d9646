/*
 * Declares immutable positional records that only carry data: one bundle of expectations and
 * positions for a repair id, a request pairing one receipt with its positions, and three
 * per-position requests that each name a position id and an expected row version.
 */
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Eingang;

/// <summary>
/// Record equality compares these list fields by reference, not element by element, so two
/// instances with equal contents can still differ.
/// </summary>
public sealed record WerkstattfreigabeDaten(
    int ReparaturId,
    IReadOnlyList<Eingangserwartung> Eingangserwartungen,
    IReadOnlyList<Eingangsposition> Eingangspositionen,
    bool HatLegacyEingangOhneDetailnachweis);

public sealed record EingangAnlageRequest(
    Eingangsvorgang Vorgang,
    IReadOnlyList<Eingangsposition> Positionen);

/// <summary>
/// ErstelltVonMitarbeiterId is nullable here and in the later requests, so a request may carry no
/// employee id.
/// </summary>
public sealed record EingangPositionServiceZuordnungRequest(
    int EingangspositionId,
    long ErwarteteRowVersion,
    int ReparaturId,
    string Zielort,
    int? ErstelltVonMitarbeiterId);

public sealed record EingangPositionZustandRequest(
    int EingangspositionId,
    long ErwarteteRowVersion,
    EingangZustandsklasse Zustandsklasse,
    bool WieErwartet,
    string Zustand,
    DateTime ZeitpunktUtc,
    int? ErstelltVonMitarbeiterId,
    // Optionale Klaergrund-Erfassung. Default: Keiner.
    EingangKlaergrund Klaergrund = EingangKlaergrund.Keiner);

public sealed record EingangWerkstattbereitRequest(
    int EingangspositionId,
    long ErwarteteRowVersion,
    DateTime ZeitpunktUtc,
    int? ErstelltVonMitarbeiterId);
