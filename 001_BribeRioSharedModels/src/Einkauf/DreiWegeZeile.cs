/*
 * Holds one compared row of ordered, arrived, booked and invoiced quantities, plus the deviation
 * flags computed for it.
 */
namespace BribeRio.SharedModels.Einkauf;

/// <summary>Eine Zeile des Abgleichs von Bestellung, Annahme und Rechnung.</summary>
public sealed class DreiWegeZeile
{
    public string ArtikelNr { get; init; } = string.Empty;

    public string Bezeichnung { get; init; } = string.Empty;

    public decimal Bestellt { get; init; }

    public decimal Angekommen { get; init; }

    public decimal Gebucht { get; init; }

    public decimal Berechnet { get; init; }

    public decimal BerechnetNetto { get; init; }

    public bool HatRechnungszeile { get; init; }

    public DreiWegeHerkunft Herkunft { get; init; }

    public DreiWegeAbweichung Abweichung { get; init; }

    /// <summary>
    /// Stays -1 for rows that come from no order position.
    /// </summary>
    public int QuellIndex { get; init; } = -1;

    public bool IstOk => Abweichung == DreiWegeAbweichung.Keine;

    /// <summary>
    /// Only over-delivery, over-billing and unordered rows count as disputes; a short delivery or
    /// under-billing is a deviation but not a dispute.
    /// </summary>
    public bool IstStreitfall =>
        (Abweichung & (DreiWegeAbweichung.Uebermenge | DreiWegeAbweichung.MehrBerechnet | DreiWegeAbweichung.NichtBestellt)) != 0;
}
