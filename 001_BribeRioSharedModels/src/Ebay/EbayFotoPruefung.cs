/*
 * Holds what the photo check recorded for an offer's images: a status, free-text observations, a
 * type number, two optional plausibility verdicts and the image URLs checked. String and list
 * members start empty, not null.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Der Befund, den die Fotoprüfung nach Prüfung der Angebotsbilder hinterlegt hat.
    /// </summary>
    public sealed class EbayFotoPruefung
    {
        public EbayFotoStatus Status { get; set; }

        public string Beobachtung { get; set; } = "";

        public string Typnummer { get; set; } = "";

        public bool? UnbenutztPlausibel { get; set; }

        public bool? EinzelteilPlausibel { get; set; }

        public string EinzelteilBeobachtung { get; set; } = "";

        public bool WeiterePruefungenNichtMoeglich { get; set; }

        public List<string> BildUrls { get; set; } = new List<string>();
    }
}
