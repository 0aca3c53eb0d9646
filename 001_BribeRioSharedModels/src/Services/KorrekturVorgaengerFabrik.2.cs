/*
 * Builds a KorrekturVorgaenger from a loaded Dokument. Reason and kind come from the document's
 * integer code columns, falling back to the correction metadata when a code is absent or matches
 * no enum member. An effect on the positions is derived from reason and kind, and each non-null
 * position becomes a line with its own net and gross value.
 */
using System;
using System.Collections.Generic;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Baut den <see cref="KorrekturVorgaenger"/> aus einem bereits geladenen
    /// <see cref="Dokument"/>.
    /// </summary>
    public static class KorrekturVorgaengerFabrik
    {
        public static KorrekturVorgaenger AusDokument(Dokument dok)
        {
            if (dok == null) throw new ArgumentNullException(nameof(dok));

            RechnungskorrekturMetadata m = dok.CorrectionMetadata;

            // Grund/Art: v2.3-Code-Spalten sind verbindlich, Metadata nur Fallback.
            Korrekturgrund? grund = Konvertiere<Korrekturgrund>(dok.KorrekturGrundCode)
                                    ?? m?.Korrekturgrund;
            Korrekturart? art = Konvertiere<Korrekturart>(dok.KorrekturartCode) ?? m?.Korrekturart;

            // If the kind is missing or Keine, or the reason is missing, the effect is derived
            // from the metadata's correction type and the reason instead.
            Positionswirkung wirkung =
                (art.HasValue && art.Value != Korrekturart.Keine && grund.HasValue)
                ? KorrekturWirkungsRegel.Bestimme(art.Value, grund.Value)
                : KorrekturWirkungsRegel.BestimmeAusTyp(m?.Korrekturtyp, grund);

            var zeilen = new List<KorrekturVorgaengerZeile>();
            // A null position list counts as empty, and null entries are skipped.
            foreach (DokumentPositionSnapshot p in dok.Positionen ?? new List<DokumentPositionSnapshot>())
                if (p != null)
                {
                    PositionsWert w = PositionsWertRechner.Aus(p);
                    zeilen.Add(new KorrekturVorgaengerZeile(
                        p.BezugsPositionId, p.Anzahl, w.Netto, w.Brutto));
                }

            // The label uses the document number when it is positive, otherwise the Id.
            return new KorrekturVorgaenger(dok.Nr > 0 ? $"Nr. {dok.Nr}" : $"Id {dok.ID}",
                dok.KorrekturstatusCode, wirkung, zeilen);
        }

        private static T? Konvertiere<T>(int? code) where T : struct, Enum
        {
            if (!code.HasValue) return null;
            var wert = (T)Enum.ToObject(typeof(T), code.Value);
            // A code that matches no defined member yields null rather than an unnamed enum value,
            // so the caller's metadata fallback applies.
            return Enum.IsDefined(typeof(T), wert) ? wert : (T?)null;
        }
    }
}
