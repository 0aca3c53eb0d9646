namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>Kampagnenmodell: eine Zaehlgeraete-Einladung – der Bestand der Zähler-Geräte.
/// In der Liste steht nur das sichtbare Ende des Tokens.</summary>
public sealed record ZaehlgeraetEinladung(
    int Id,
    string TokenEnde,
    DateTime ErstelltUtc,
    DateTime GueltigBisUtc,
    int GeraeteDaraus);

/// <summary>Kampagnenmodell: eine Zaehlgeraet-Zeile der Bestandsliste – der Name des
/// Geräts, das sichtbare Token-Ende, der Zeitpunkt, zu dem das Gerät zuletzt gesehen wurde.</summary>
public sealed record ZaehlgeraetZeile(
    int Id,
    string GeraeteName,
    string TokenEnde,
    DateTime? ZuletztGesehenUtc,
    DateTime GueltigBisUtc);
