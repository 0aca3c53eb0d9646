/*
 * Sealed record adding detail fields to a list row held in Kopf. Kopf starts as a new empty row
 * and the three lists start as empty arrays, so an instance that leaves them unset holds no null
 * there.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Der Lieferanten-Vorgang in Detailsicht für die drei KIs.
/// </summary>
public sealed record EinkaufVorgangDetail
{
    public EinkaufListeEintrag Kopf { get; init; } = new();
    public string LieferantBestellNr { get; init; }
    public string Notiz { get; init; }
    public System.DateTime? GesendetAm { get; init; }
    public System.DateTime? BestaetigtAm { get; init; }
    public System.DateTime? BestaetigterTermin { get; init; }
    public System.DateTime? ErinnertAm { get; init; }
    /// <summary>
    /// Erinnerungen is a non-nullable int, so it reads zero when not set.
    /// </summary>
    public int Erinnerungen { get; init; }
    public bool OhneLagerbuchung { get; init; }
    public IReadOnlyList<EinkaufPositionKi> Positionen { get; init; } = System.Array.Empty<EinkaufPositionKi>();
    public IReadOnlyList<string> Pruefmarken { get; init; } = System.Array.Empty<string>();
    public string Klaerfall { get; init; }
    public IReadOnlyList<EinkaufVerlaufKi> Verlauf { get; init; } = System.Array.Empty<EinkaufVerlaufKi>();
}
