/*
 * Returns a copy of the document's own delivery address, or builds one from the customer when the
 * document has none.
 */
namespace BribeRio.SharedModels
{
    public static class BelegLieferadresseResolver
    {
        public static BelegLieferadresse Aufloesen(BelegLieferadresse belegAdresse, Kunde kunde)
        {
            if (belegAdresse == null)
            {
                return BelegLieferadresse.AusKunde(kunde);
            }

            return belegAdresse.Kopie();
        }
    }
}
