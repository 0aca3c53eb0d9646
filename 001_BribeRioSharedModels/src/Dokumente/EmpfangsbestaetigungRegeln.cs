/*
 * Maps an EmpfangsbestaetigungArt to fixed German and English titles and confirmation sentences,
 * and to two flags. The two Gelangensbestätigung kinds share the EU wording and both flags. Every
 * other kind falls back to the plain receipt wording. SetztInnergemeinschaftlichenNachweis is
 * built on ZeigtEmpfangsMonatStattDatum, so changing which kinds count there changes both answers.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Dokumente
{
    /// <summary>Fachregeln der Empfangs-/Gelangensbestätigung (GBS) — gemeinsam fuer PC-GUI und Portal.</summary>
    public static class EmpfangsbestaetigungRegeln
    {
        /// <summary>
        /// The discard arm covers every kind not named, including enum values added later, so they
        /// all get the receipt title.
        /// </summary>
        public static string TitelDe(EmpfangsbestaetigungArt art) => art switch
        {
            EmpfangsbestaetigungArt.GelangensbestaetigungEU => "GELANGENSBESTÄTIGUNG",
            EmpfangsbestaetigungArt.SammelGelangensbestaetigung => "SAMMEL-GELANGENSBESTÄTIGUNG",
            _ => "EMPFANGSBESTÄTIGUNG",
        };

        public static string TitelEn(EmpfangsbestaetigungArt art) => art switch
        {
            EmpfangsbestaetigungArt.GelangensbestaetigungEU => "Entry Certificate",
            EmpfangsbestaetigungArt.SammelGelangensbestaetigung => "Collective Entry Certificate",
            _ => "Confirmation of Receipt",
        };

        public static string BestaetigungssatzDe(EmpfangsbestaetigungArt art) => art switch
        {
            EmpfangsbestaetigungArt.GelangensbestaetigungEU or EmpfangsbestaetigungArt.SammelGelangensbestaetigung
                => "Hiermit bestätigen wir, dass die oben bezeichneten Gegenstände der Lieferung in das übrige Gemeinschaftsgebiet gelangt sind.",
            _ => "Hiermit bestätigen wir, dass die oben aufgeführten Waren am angegebenen Bestimmungsort eingegangen sind.",
        };

        public static string BestaetigungssatzEn(EmpfangsbestaetigungArt art) => art switch
        {
            EmpfangsbestaetigungArt.GelangensbestaetigungEU or EmpfangsbestaetigungArt.SammelGelangensbestaetigung
                => "We hereby confirm that the goods described above have arrived in the territory of another EU member state.",
            _ => "We hereby confirm that the goods listed above have been received at the stated place of destination.",
        };

        /// <summary>
        /// Only the two EU entry-certificate kinds print a month of receipt instead of a day.
        /// </summary>
        public static bool ZeigtEmpfangsMonatStattDatum(EmpfangsbestaetigungArt art)
            => art is EmpfangsbestaetigungArt.GelangensbestaetigungEU or EmpfangsbestaetigungArt.SammelGelangensbestaetigung;

        /// <summary>
        /// Both conditions must hold. GelangensbestaetigungEU in any mode other than Erfasst gives
        /// false, and Erfasst with a plain receipt kind also gives false.
        /// </summary>
        public static bool SetztInnergemeinschaftlichenNachweis(EmpfangsbestaetigungArt art, EmpfangsbestaetigungAusfuellmodus modus)
            => modus == EmpfangsbestaetigungAusfuellmodus.Erfasst && ZeigtEmpfangsMonatStattDatum(art);
    }
}
