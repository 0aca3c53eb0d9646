using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Legt fest, welches Auftrags-Label gerade gilt. Aus drei Merkmalen
    /// (Bearbeitung, Lieferung, Abschluss) bildet der Spiegel genau ein Label,
    /// und liest ein Label umgekehrt in die Merkmale zurück.
    /// Entwurf ist vorgelagert und nicht Teil des Merkmalslaufs.
    /// </summary>
    public static class AuftragStatusSpiegel
    {
        /// <summary>
        /// Das Label zu den drei Merkmalen. Die Reihenfolge der Prüfungen legt
        /// den Vorrang fest: Storno (auch Teilstorno) vor Abschluss vor
        /// Lieferung vor Bearbeitung.
        /// </summary>
        public static string Berechne(
            AuftragBearbeitungsstatus bearbeitung,
            AuftragLieferfortschritt lieferung,
            AuftragAbschlussart abschluss)
        {
            // Full and partial cancellation give the same label. AusFreitext reads that label back
            // as full cancellation, so Teilstorniert is lost on a round trip.
            if (abschluss == AuftragAbschlussart.Storniert)
                return AuftragStatus.Storniert.GetDescription();

            if (abschluss == AuftragAbschlussart.Teilstorniert)
                return AuftragStatus.Storniert.GetDescription();

            // Completion outranks any delivery progress. Either a completed processing state or a
            // successful closing is enough.
            if (bearbeitung == AuftragBearbeitungsstatus.Abgeschlossen
                || abschluss == AuftragAbschlussart.Erfolgreich)
                return AuftragStatus.Abgeschlossen.GetDescription();

            // Delivery outranks the processing state. Example: InBearbeitung with Teilweise gives
            // TeilweiseGeliefert.
            if (lieferung == AuftragLieferfortschritt.Vollstaendig)
                return AuftragStatus.VollstaendigGeliefert.GetDescription();

            if (lieferung == AuftragLieferfortschritt.Teilweise)
                return AuftragStatus.TeilweiseGeliefert.GetDescription();

            if (bearbeitung == AuftragBearbeitungsstatus.InBearbeitung)
                return AuftragStatus.InBearbeitung.GetDescription();

            // Alles was offen ist. Entwurf-Label bleibt zwar als Vorlage möglich,
            // ist aber nie Teil des Merkmalslauf (wird vorgelagert geprüft).
            if (bearbeitung == AuftragBearbeitungsstatus.Entwurf)
                return AuftragStatus.Entwurf.GetDescription();

            // Every other combination ends here, including Offen with no delivery and no closing.
            return AuftragStatus.Offen.GetDescription();
        }

        /// <summary>
        /// Neutrale Standardmerkmale für nicht erkannte Labels: Bearbeitung
        /// offen, Lieferung keine, Abschluss keiner.
        /// </summary>
        private static readonly (AuftragBearbeitungsstatus, AuftragLieferfortschritt, AuftragAbschlussart) Rueckfall
            = (AuftragBearbeitungsstatus.Offen,
               AuftragLieferfortschritt.Keine,
               AuftragAbschlussart.Keine);

        /// <summary>
        /// Liest ein Freitextlabel (dokument_status) zurück in die drei Merkmale.
        /// Leere oder nicht erkannte Labels (Tippfehler, Altdatensatz) ergeben
        /// die Standardmerkmale.
        /// </summary>
        public static (AuftragBearbeitungsstatus Bearbeitung,
                       AuftragLieferfortschritt Lieferung,
                       AuftragAbschlussart Abschluss) AusFreitext(string? dokumentStatus)
        {
            // Only outer whitespace is removed. Inner spacing must match the description exactly,
            // with case ignored.
            var text = dokumentStatus?.Trim();

            if (string.IsNullOrEmpty(text))
                return Rueckfall;

            // Each label read here maps back to itself through Berechne. Offen needs no branch
            // because the fallback already yields it.
            if (Passt(text, AuftragStatus.Entwurf))
                return (AuftragBearbeitungsstatus.Entwurf,
                        AuftragLieferfortschritt.Keine,
                        AuftragAbschlussart.Keine);

            if (Passt(text, AuftragStatus.InBearbeitung))
                return (AuftragBearbeitungsstatus.InBearbeitung,
                        AuftragLieferfortschritt.Keine,
                        AuftragAbschlussart.Keine);

            // Delivery labels imply that processing is in progress.
            if (Passt(text, AuftragStatus.TeilweiseGeliefert))
                return (AuftragBearbeitungsstatus.InBearbeitung,
                        AuftragLieferfortschritt.Teilweise,
                        AuftragAbschlussart.Keine);

            if (Passt(text, AuftragStatus.VollstaendigGeliefert))
                return (AuftragBearbeitungsstatus.InBearbeitung,
                        AuftragLieferfortschritt.Vollstaendig,
                        AuftragAbschlussart.Keine);

            // Delivery progress is not kept for a completed order and reads back as Keine.
            if (Passt(text, AuftragStatus.Abgeschlossen))
                return (AuftragBearbeitungsstatus.Abgeschlossen,
                        AuftragLieferfortschritt.Keine,
                        AuftragAbschlussart.Erfolgreich);

            // Storniert sagt nicht, ob nur teilstorniert; das Label wird als
            // voller Storno gelesen.
            if (Passt(text, AuftragStatus.Storniert))
                return (AuftragBearbeitungsstatus.Offen,
                        AuftragLieferfortschritt.Keine,
                        AuftragAbschlussart.Storniert);

            // Unknown labels end here, and so does the Offen label.
            return Rueckfall;
        }

        /// <summary>
        /// Unlike BelegentwurfRegel, this does no umlaut, hyphen or space normalization. Only case
        /// is ignored.
        /// </summary>
        private static bool Passt(string text, AuftragStatus status)
            => string.Equals(text, status.GetDescription(), System.StringComparison.OrdinalIgnoreCase);
    }
}
