using System;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Eine Position im Inventur-Abschlussbericht.
/// Enthält Summary-Felder (Zählung) und Detail-Felder (Nachzählung).
/// </summary>
public sealed record InventurBerichtPosition(
    string ArtikelNr,
    string Bezeichnung,
    int SollMenge,
    int? IstMenge,
    int? Differenz,
    string GrundAnzeige,
    string Kommentar,
    string GezaehltVonName,
    DateTime? GezaehltAm,
    int? ErsteIstMenge,
    string ErsteGezaehltVonName,
    int? NachzaehlDifferenz,
    bool Unerwartet,
    bool Gebucht,
    int? GebuchteDifferenz,
    DateTime? KorrigiertAm,
    string SeriennummernJson = "")
{
    /// <summary>Ob das Produkt überhaupt gezählt wurde (IstMenge != null).</summary>
    public bool IstGezaehlt => IstMenge != null;

    /// <summary>Ob eine Differenz existiert (≠ 0).</summary>
    public bool HatDifferenz => Differenz is not null and not 0;

    /// <summary>Ob eine Nachzählung stattgefunden hat (ErsteIstMenge != null).</summary>
    public bool HatNachzaehlung => ErsteIstMenge != null;
}
