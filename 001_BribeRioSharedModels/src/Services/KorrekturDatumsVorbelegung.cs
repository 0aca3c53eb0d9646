namespace BribeRio.SharedModels.Services
{
    /// <summary>Drei getrennte Ausführungsdaten des Korrekturdialogs (Anwendungsfall
    /// „Rechnungswirkung und erweiterte Korrekturen startklar machen").</summary>
    public sealed record KorrekturDatumsVorbelegungErgebnis(
        DateTime LieferDatum,
        DateTime LeistungsDatumVon,
        DateTime LeistungsDatumBis,
        DateTime? OriginalLeistungVon,
        DateTime? OriginalLeistungBis);

    /// <summary>Reine Vorbelegung der drei getrennten Ausführungsdaten (Anwendungsfall
    /// „Rechnungswirkung und erweiterte Korrekturen startklar machen"). Datumswerte <c>&lt;= 1.1.2000</c> (DB-Zero-Row-Sentinel, siehe
    /// <see cref="EchtesDatum"/>) oder nach dem Jahr 2099 gelten als nicht vorhanden.</summary>
    public static class KorrekturDatumsVorbelegung
    {
        /// <summary>Vorbelegung aus einer Bezugsrechnung bzw. -gutschrift: jedes Datum unabhängig; fehlt
        /// es, steht es für sich allein auf <see cref="DateTime.MinValue"/>.</summary>
        public static KorrekturDatumsVorbelegungErgebnis AusBezugsrechnung(Dokument? bezugsrechnung)
        {
            // Without an original, all three dates are MinValue and both original dates are null,
            // so IstUnbekannt returns true.
            if (bezugsrechnung is null)
            {
                return new KorrekturDatumsVorbelegungErgebnis(
                    DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, null, null);
            }

            // Each date is filtered on its own. A missing LeistungsdatumVon does not clear
            // LeistungsdatumBis.
            var originalLeistungVon = NurEchtesDatum(bezugsrechnung.LeistungsdatumVon);
            var originalLeistungBis = NurEchtesDatum(bezugsrechnung.LeistungsdatumBis);
            var lieferDatum = NurEchtesDatum(bezugsrechnung.LieferDatum);

            return new KorrekturDatumsVorbelegungErgebnis(
                lieferDatum ?? DateTime.MinValue,
                originalLeistungVon ?? DateTime.MinValue,
                originalLeistungBis ?? DateTime.MinValue,
                originalLeistungVon,
                originalLeistungBis);
        }

        /// <summary>Vorbelegung aus dem gespeicherten Beleg: zuerst die eigenen
        /// Leistungs-/Lieferdatumsspalten des Belegs, bei unbelegtem Leistungsdatum für sich allein
        /// die Korrektur-Metadaten, zuletzt die Bezugsquelle.</summary>
        public static KorrekturDatumsVorbelegungErgebnis AusGespeichertemBeleg(Dokument? beleg, Dokument? original = null)
        {
            // The original is evaluated even when beleg is null. Its result is then returned
            // unchanged.
            var vorbelegung = AusBezugsrechnung(original);
            if (beleg is null)
            {
                return vorbelegung;
            }
            var metadata = beleg.CorrectionMetadata;
            // Fallback order is the document's own column, then the metadata, then the original. A
            // sentinel value of 1.1.2000 in the column falls through to the metadata.
            var originalLeistungVon = EchtesDatum(beleg.LeistungsdatumVon)
                ?? EchtesDatum(metadata?.OriginalLeistungVon)
                ?? EchtesDatum(vorbelegung.OriginalLeistungVon);
            var originalLeistungBis = EchtesDatum(beleg.LeistungsdatumBis)
                ?? EchtesDatum(metadata?.OriginalLeistungBis)
                ?? EchtesDatum(vorbelegung.OriginalLeistungBis);
            // The delivery date has no metadata step. The MinValue placeholder from the original
            // is turned back into null so it cannot count as a real date.
            var lieferDatum = EchtesDatum(beleg.LieferDatum)
                ?? (vorbelegung.LieferDatum != DateTime.MinValue ? (DateTime?)vorbelegung.LieferDatum : null);
            // The last two fields come only from the metadata or the original, never from the
            // document's own columns.
            return new KorrekturDatumsVorbelegungErgebnis(
                lieferDatum ?? DateTime.MinValue,
                originalLeistungVon ?? DateTime.MinValue,
                originalLeistungBis ?? DateTime.MinValue,
                EchtesDatum(metadata?.OriginalLeistungVon) ?? vorbelegung.OriginalLeistungVon,
                EchtesDatum(metadata?.OriginalLeistungBis) ?? vorbelegung.OriginalLeistungBis);
        }

        /// <summary>Liefert <c>true</c>, wenn kein Ergebnis vorliegt oder keines der drei
        /// Ausführungsdaten gesetzt ist.</summary>
        public static bool IstUnbekannt(KorrekturDatumsVorbelegungErgebnis daten)
        {
            return daten is null
                || (daten.LieferDatum == DateTime.MinValue
                    && daten.LeistungsDatumVon == DateTime.MinValue
                    && daten.LeistungsDatumBis == DateTime.MinValue);
        }

        /// <summary>Datumswert liegt tatsächlich fachlich vor: größer als <c>1.1.2000</c> (DB-Zero-Row-
        /// Sentinel) und höchstens im Jahr 2099.</summary>
        public static DateTime? EchtesDatum(DateTime? datum)
        {
            // 1.1.2000 00:00 itself is rejected but 1.1.2000 00:00:01 is accepted, since the
            // comparison includes the time. 31.12.2099 is accepted. DateTime.MinValue is always
            // rejected.
            if (datum.HasValue && datum.Value > new DateTime(2000, 1, 1) && datum.Value.Year <= 2099)
            {
                return datum;
            }
            return null;
        }

        private static DateTime? NurEchtesDatum(DateTime? datum) => EchtesDatum(datum);
    }
}
