/*
 * Reduces a receipt to what the coverage check needs: gross, document presence, line presence and
 * review flag. The list overload skips null and cancelled receipts, and a receipt missing from the
 * line-count map gets zero lines.
 */
using BribeRio.SharedModels.Common;

namespace BribeRio.SharedModels.Einkauf;

public sealed class DeckungsRechnung
{
    public decimal Brutto { get; init; }
    public bool HatDokument { get; init; }
    public bool HatZeilen { get; init; }
    public bool IstZuPruefen { get; init; }
    /// <summary>
    /// A flagged receipt with neither a document nor lines counts only as an expected invoice, not
    /// a real one.
    /// </summary>
    public bool IstNurErwartung => !HatDokument && !HatZeilen && IstZuPruefen;

    public static DeckungsRechnung Aus(BelegModel beleg, int zeilen) => new()
    {
        Brutto = beleg.Brutto,
        HatDokument = beleg.BelegVorhanden == true || !string.IsNullOrWhiteSpace(beleg.BelegUrls),
        HatZeilen = zeilen > 0,
        IstZuPruefen = beleg.IstZuPruefen
    };

    public static IReadOnlyList<DeckungsRechnung> Aus(
        IEnumerable<BelegModel> belege,
        IReadOnlyDictionary<int, int> zeilenJeBeleg) =>
        (belege ?? Enumerable.Empty<BelegModel>())
            .Where(b => b != null && !b.IstStorniert)
            .Select(b => Aus(b, zeilenJeBeleg != null && zeilenJeBeleg.TryGetValue(b.Id, out var z) ? z : 0))
            .ToList();
}
