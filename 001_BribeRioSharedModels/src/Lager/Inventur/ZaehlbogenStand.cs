namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>Kampagnenmodell: der Zähler-Stand eines Zählbogens – ein eigener Bereich,
/// ein eigener Inventurstatus.</summary>
public sealed record ZaehlbogenStand(
    int InventurId,
    string InventurNummer,
    int LagerortId,
    bool Blindzaehlung,
    int Status,
    DateTime? ZuletztGezaehltUtc = null);
