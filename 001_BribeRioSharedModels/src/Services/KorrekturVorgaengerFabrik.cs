/*
 * Builds a correction-predecessor snapshot from a Dokument. Reason and kind are read from the
 * document's own codes, falling back to its correction metadata, and together they choose the
 * effect. Each non-null position becomes a line with its quantity and its net and gross value.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

public static class KorrekturVorgaengerFabrik
{
    public static KorrekturVorgaenger AusDokument(Dokument dok)
    {
        if (dok == null)
            throw new ArgumentNullException(nameof(dok));

        var meta = dok.CorrectionMetadata;

        var grund = Konvertiere<Korrekturgrund>(dok.KorrekturGrundCode)
                    ?? meta?.Korrekturgrund;
        var art = Konvertiere<Korrekturart>(dok.KorrekturartCode)
                  ?? meta?.Korrekturart;

        // The art-and-reason rule applies only when a set Korrekturart and a reason are both
        // known; otherwise the effect comes from the metadata type, which may be null.
        var wirkung = (art.HasValue && art.Value != Korrekturart.NichtGesetzt && grund.HasValue)
            ? KorrekturWirkungsRegel.Bestimme(art.Value, grund.Value)
            : KorrekturWirkungsRegel.BestimmeAusTyp(meta?.Korrekturtyp, grund);

        var zeilen = new List<KorrekturVorgaengerZeile>();
        foreach (var p in dok.Positionen ?? new List<DokumentPositionSnapshot>())
        {
            if (p == null) continue;
            var wert = PositionsWertRechner.Aus(p);
            zeilen.Add(new KorrekturVorgaengerZeile(
                p.BezugsPositionId,
                p.Anzahl,
                wert.Netto,
                wert.Brutto));
        }

        // A document number of zero or below is replaced by its Id for display.
        return new KorrekturVorgaenger(
            anzeigeReferenz: dok.Nr > 0 ? $"Nr. {dok.Nr}" : $"Id {dok.ID}",
            status: dok.KorrekturstatusCode,
            wirkung: wirkung,
            zeilen: zeilen);
    }

    /// <summary>
    /// A code that is not a defined member gives null, so the metadata fallback applies.
    /// </summary>
    private static T? Konvertiere<T>(int? code) where T : struct, Enum
    {
        if (!code.HasValue) return null;
        T wert = (T)Enum.ToObject(typeof(T), code.Value);
        return Enum.IsDefined(typeof(T), wert) ? wert : null;
    }
}
