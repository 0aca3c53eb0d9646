/*
 * Immutable record of an order closing's balance: labour and material hours, costs and revenue,
 * the contribution margin and margin percent, and two flags for missing data.
 */
namespace BribeRio.SharedModels.Auftragsabschluss;

public sealed record AuftragsabschlussBilanz(
    decimal Arbeitsstunden,
    decimal AbrechenbareStunden,
    decimal Arbeitskosten,
    decimal Arbeitserloes,
    decimal? MaterialkostenEk,
    decimal MaterialerloesVk,
    decimal Gesamtkosten,
    decimal Gesamterloes,
    decimal Deckungsbeitrag,
    decimal? MargeProzent,
    bool MaterialUnvollstaendig,
    bool SaetzeFehlen);
