/*
 * Reason an intake needs clarification; each member has a German Description label, and values
 * step by ten.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Eingang
{
    public enum EingangKlaergrund
    {
        /// <summary>
        /// Zero, Keiner, means no deviation and is the value an unset field holds.
        /// </summary>
        [Description("— keine Abweichung —")] Keiner = 0,
        [Description("Unbekannter Absender")] UnbekannterAbsender = 10,
        [Description("Unklare Zuordnung")] UnklareZuordnung = 20,
        [Description("Falscher oder zusätzlicher Artikel")] FalscherOderZusaetzlicherGegenstand = 30,
        [Description("Transportschaden")] Transportschaden = 40,
        [Description("Fehlende Seriennummer")] FehlendeSeriennummer = 50,
        [Description("Mengenabweichung")] Mengenabweichung = 60,
        [Description("Fehlendes Zubehör")] FehlendesZubehoer = 70,
        /// <summary>
        /// The catch-all takes ninety, which leaves the values between seventy and ninety free.
        /// </summary>
        [Description("Sonstige Abweichung")] SonstigerKlaerfall = 90
    }
}
