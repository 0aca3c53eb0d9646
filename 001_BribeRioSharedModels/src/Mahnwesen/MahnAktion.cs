/*
 * Decides the next dunning action for one case and returns it as a MahnAktionsLage holding an
 * action code, a stage, a date and a reason code. Bestime checks its inputs in a fixed priority:
 * an unclear dispatch comes first, then the lock, then a prepared letter under review or
 * postponed, then the clarify flag, and only then the state of the ladder step. LageGrund turns a
 * ladder state into the reason code used when the action is to wait.
 */
using System;

namespace BribeRio.SharedModels.Mahnwesen
{
    public static class MahnAktion
    {
        private const string GrundNichtFaellig = "nicht_faellig";
        private const string GrundStufeNochNichtFaellig = "stufe_noch_nicht_faellig";
        private const string GrundAbstandVorstufe = "abstand_vorstufe";
        private const string GrundFristLaeuft = "frist_laeuft";
        private const string GrundAlleStufenVerschickt = "alle_stufen_verschickt";
        private const string GrundKeineRegel = "keine_regel";

        public static MahnAktionsLage Bestimme(
            MahnReihenSchritt schritt,
            MahnVorbereitung? vorbereitung,
            bool gesperrt,
            bool klaeren,
            DateTime heute)
        {
            // Only schritt is required. If vorbereitung is null, vl stays null and none of the
            // branches for a prepared letter can match.
            if (schritt == null) throw new ArgumentNullException(nameof(schritt));

            var vl = vorbereitung == null ? null : MahnVorbereitungLage.Von(vorbereitung, heute);

            // Eine offene Versandbestätigung ist noch nicht verloren. Erst die Prüfung darf
            // entscheiden, ob Buchung und Akte eine Druckbestätigung doch noch herstellen.
            if (vl == "versand_unklar")
                return new MahnAktionsLage(
                    "versand_klaeren",
                    vorbereitung!.Stufe,
                    null,
                    null);

            // The lock is checked after the unclear-dispatch case, so a locked case still reports
            // an open dispatch confirmation. The lock does suppress review, postponement,
            // clarification and every ladder action.
            if (gesperrt)
                return new MahnAktionsLage("keine", null, null, null);

            if (vl == "zur_pruefung")
                return new MahnAktionsLage(
                    "pruefen",
                    vorbereitung!.Stufe,
                    null,
                    null);

            // The postponement date is passed with its time of day removed. It is null when
            // SpaeterBis is not set.
            if (vl == "spaeter")
                return new MahnAktionsLage(
                    "spaeter",
                    vorbereitung!.Stufe,
                    vorbereitung.SpaeterBis?.Date,
                    null);

            // Clarification applies only when no prepared letter is under review or postponed. It
            // takes precedence over any ladder step.
            if (klaeren)
                return new MahnAktionsLage("klaeren", null, null, null);

            switch (schritt.Lage)
            {
                case MahnReihenLage.Ausfuehrbar:
                    // The stage stays null when the step has no Stufe.
                    return new MahnAktionsLage("vorbereiten", schritt.Stufe?.Stufe, null, null);

                case MahnReihenLage.Erschoepft:
                    // An exhausted ladder asks for a file review and carries no stage, date or
                    // reason.
                    return new MahnAktionsLage("akte_pruefen", null, null, null);

                case MahnReihenLage.KeineRegel:
                    return new MahnAktionsLage(
                        "keine", null, null, GrundKeineRegel);

                // All remaining states, including any value LageGrund does not map, mean waiting
                // until schritt.Ab. For an unmapped state the reason is null.
                default:
                    return new MahnAktionsLage(
                        "abwarten",
                        schritt.Stufe?.Stufe,
                        schritt.Ab,
                        LageGrund(schritt.Lage));
            }
        }

        /// <summary>
        /// Maps ladder states to fixed reason codes. A state without a case here returns null.
        /// </summary>
        public static string LageGrund(MahnReihenLage lage)
        {
            switch (lage)
            {
                case MahnReihenLage.NichtFaellig:
                    return GrundNichtFaellig;

                case MahnReihenLage.SchwelleOffen:
                    return GrundStufeNochNichtFaellig;

                case MahnReihenLage.AbstandOffen:
                    return GrundAbstandVorstufe;

                case MahnReihenLage.FristLaeuft:
                    return GrundFristLaeuft;

                case MahnReihenLage.Erschoepft:
                    return GrundAlleStufenVerschickt;

                case MahnReihenLage.KeineRegel:
                    return GrundKeineRegel;

                default:
                    return null;
            }
        }

    }
}
