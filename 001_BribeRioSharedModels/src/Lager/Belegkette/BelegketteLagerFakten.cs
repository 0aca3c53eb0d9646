using BribeRio.SharedModels.Lager.Reservierung;

namespace BribeRio.SharedModels.Lager.Belegkette;

/// <summary>
/// Die Fakten, die der Regel hereingereicht werden.
/// </summary>
public sealed class BelegketteLagerFakten
{
    /// <summary>Die geöffnete Rechnung.</summary>
    public BelegketteRechnung Rechnung { get; init; } = new(0, null, null, null, -1);

    /// <summary>Ältere Teile derselben Kette, in Reihenfolge.</summary>
    public IReadOnlyList<BelegketteRechnung> Vorgaenger { get; init; } = Array.Empty<BelegketteRechnung>();

    /// <summary>Die Nummern der Kette, zu der der Beleg gehört.</summary>
    public IReadOnlyList<int> KettenNummern
        => Vorgaenger.Select(v => v.Nr).Append(Rechnung.Nr).Where(n => n > 0).Distinct().ToList();

    /// <summary>Die Belegzeilen — Produkt-Nummer und Lagermenge.</summary>
    public IReadOnlyList<VerkaufsBuchungsZeile> SollZeilen { get; init; } = Array.Empty<VerkaufsBuchungsZeile>();

    /// <summary>Die Lagerbewegungen des Journals.</summary>
    public IReadOnlyList<Lagerbewegung> Journal { get; init; } = Array.Empty<Lagerbewegung>();

    /// <summary>
    /// Beginn des Lagerjournals.
    /// </summary>
    public DateTime JournalBeginn { get; init; } = BelegketteLagerRegel.JournalBeginn;

    /// <summary>Im Beleg wird auf eine Lieferung verwiesen.</summary>
    public bool LieferscheinBezug { get; init; }

    /// <summary>Dem Beleg ist eine Sendung angehängt.</summary>
    public bool VersandBezug { get; init; }

    /// <summary>Eine Rücknahme ist im Beleg selbst oder über die Kette dokumentiert.</summary>
    public bool RueckgabeDokumentiert { get; init; }

    /// <summary>Eine Gutschrift zur Kette ist vorhanden.</summary>
    public bool GutschriftVorhanden { get; init; }

    /// <summary>
    /// Die Kette ist nicht vollständig bekannt.
    /// </summary>
    public bool KetteUnvollstaendig { get; init; }

    /// <summary>Die Fakten über das Journal konnten nicht geladen werden.</summary>
    public bool JournalNichtLesbar { get; init; }

    /// <summary>
    /// Die bestandsgeführten Artikel. Eine Artikelzeile gilt nur dann als
    /// buchungspflichtig, wenn sie hierzu gehört; `null` bedeutet: Stand unbekannt,
    /// dann entscheidet `LagerMenge` allein.
    /// </summary>
    public IReadOnlyCollection<int>? BestandsgefuehrteProduktIds { get; init; }
}
