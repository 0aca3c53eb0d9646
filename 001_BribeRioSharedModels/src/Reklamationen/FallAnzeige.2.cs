using System;

namespace BribeRio.SharedModels.Reklamationen
{
    /// <summary>
    /// Die eine Regel für die Tagesanzeige an Frist-Stellen: eine ganze Zahl an Tagen,
    /// dazu ein Ton (<c>überfällig</c>, <c>knapp</c>, ruhig) und ein Ton je Status.
    /// </summary>
    public static class FallAnzeige
    {
        /// <summary>Warnschwelle: ein Fall, dessen Frist höchstens so viele Tage entfernt
        /// liegt, ist „knapp".</summary>
        public const int WarnTage = 3;

        /// <summary>
        /// Tage von heute bis zum Zieldatum, gerundet mit <c>AwayFromZero</c>.
        /// Beide Seiten werden in die Ortszeit gelegt, <b>bevor</b> die Tage gezählt werden,
        /// gezählt wird also von Ortsmitternacht zu Ortsmitternacht.
        /// </summary>
        public static int? TageBis(DateTime? zielUtc, DateTime jetztUtc)
        {
            // Without a target date there is no day count, and FristTon then reports Ohne.
            if (!zielUtc.HasValue) return null;
            DateTime ziel = AlsOrtstag(zielUtc.Value);
            DateTime jetzt = AlsOrtstag(jetztUtc);
            // Both sides are already local midnights, so the difference is normally whole. Around
            // a daylight-saving change it can be 0.96 or 1.04 days, and rounding restores 1. For
            // example, a target tomorrow yields 1 and yesterday yields -1.
            return (int)Math.Round((ziel - jetzt).TotalDays, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Der Ton einer Fristangabe — Ton, nicht Text: die Oberfläche ordnet per Style zu;
        /// diese Methode bleibt UI-frei.
        /// </summary>
        public static FallFristTon FristTon(int? tage, int warnTage = WarnTage)
        {
            // Negative means past the deadline. Zero up to warnTage inclusive counts as tight, so
            // with 3, days 0 to 3 are Knapp and 4 is Ruhig.
            if (!tage.HasValue) return FallFristTon.Ohne;
            if (tage.Value < 0) return FallFristTon.Ueberfaellig;
            if (tage.Value <= warnTage) return FallFristTon.Knapp;
            return FallFristTon.Ruhig;
        }

        /// <summary>
        /// Der Ton einer Statusangabe — <see cref="FallStatusTon"/>.
        ///
        /// <para>Fünf Gruppen: Entwurf, wartend (fehlende Informationen, erwartete Rücksendung und
        /// die drei <c>WartenAuf*</c>-Werte), erledigt (<c>KundenseitigErledigt</c> + <c>Abgeschlossen</c>),
        /// storniert und laufend für alle übrigen.</para>
        /// </summary>
        public static FallStatusTon StatusTon(BribeRio.SharedModels.Enums.ReklamationStatus status) => status switch
        {
            BribeRio.SharedModels.Enums.ReklamationStatus.Entwurf              => FallStatusTon.Entwurf,
            BribeRio.SharedModels.Enums.ReklamationStatus.InformationenFehlen
            or BribeRio.SharedModels.Enums.ReklamationStatus.RuecksendungErwartet
            or BribeRio.SharedModels.Enums.ReklamationStatus.WartenAufKunde
            or BribeRio.SharedModels.Enums.ReklamationStatus.WartenAufLieferant
            or BribeRio.SharedModels.Enums.ReklamationStatus.WartenAufCarrier => FallStatusTon.Wartend,
            BribeRio.SharedModels.Enums.ReklamationStatus.KundenseitigErledigt
            or BribeRio.SharedModels.Enums.ReklamationStatus.Abgeschlossen    => FallStatusTon.Erledigt,
            BribeRio.SharedModels.Enums.ReklamationStatus.Storniert           => FallStatusTon.Storniert,
            _                                                                    => FallStatusTon.Laufend
        };

        /// <summary>
        /// Legt einen Zeitpunkt als Ortstag ab: lokale Werte werden erst nach UTC umgerechnet,
        /// alle anderen als UTC behandelt; das Ergebnis ist das lokale Datum.
        /// </summary>
        private static DateTime AlsOrtstag(DateTime wert)
        {
            // Unspecified values are treated as UTC, not as local time. Moving that rule shifts
            // day counts near midnight.
            DateTime utc = wert.Kind == DateTimeKind.Local
                ? wert.ToUniversalTime()
                : DateTime.SpecifyKind(wert, DateTimeKind.Utc);
            return utc.ToLocalTime().Date;
        }
    }
}
