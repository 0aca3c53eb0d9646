using BribeRio.SharedModels;

namespace BribeRio.Database.Firmenwahl
{
    /// <summary>
    /// Entscheidet, ob eine automatische Anmeldung mit ihrem nächsten Schritt fortgesetzt wird.
    /// </summary>
    public static class AutoAnmeldungen
    {
        /// <summary>
        /// Only FirmaWaehlen and GeraetBestaetigen continue; any other value, including newly added
        /// ones, stops.
        /// </summary>
        public static bool SetztFort(AutoAnmeldung a) =>
            a == AutoAnmeldung.FirmaWaehlen || a == AutoAnmeldung.GeraetBestaetigen;
    }
}
