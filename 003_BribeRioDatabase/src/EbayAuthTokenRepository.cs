using BribeRio.SharedModels;

namespace BribeRio.Database
{
    // Klasse für das Repository (Datenbankzugriff)
    public class EbayAuthTokenRepository : IEbayAuthTokenRepository
    {
        // Datenbank von Supabase
        private readonly DatabaseSupabase databaseSupabase;

        public EbayAuthTokenRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        // Methode zum Abrufen des Eintrags der Firma aus der Tabelle
        public async Task<eBayAuthTokenModel?> GetEbayAuthTokenAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            var response = await databaseSupabase.Client
                .From<eBayAuthTokenModel>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel!.Id)
                .Limit(1)
                .Get();

            // With no row, Model is null, and MitUtcZeiten passes the null through.
            return MitUtcZeiten(response.Model);
        }

        // Die Zeitstempel des Tokens (Ablaufzeiten und Timestamp) werden als UTC gekennzeichnet;
        // MinValue und MaxValue bleiben unveraendert.
        internal static eBayAuthTokenModel? MitUtcZeiten(eBayAuthTokenModel? token)
        {
            DateTime Zeitpunkt(DateTime wert)
                => (wert == DateTime.MinValue || wert == DateTime.MaxValue) ? wert : PostgrestZeit.AlsUtc(wert);

            // The token is changed in place and the same instance is returned.
            if (token == null) return null;
            token.AccessTokenExpirationTime = Zeitpunkt(token.AccessTokenExpirationTime);
            token.RefreshTokenExpirationTime = Zeitpunkt(token.RefreshTokenExpirationTime);
            token.Timestamp = Zeitpunkt(token.Timestamp);
            return token;
        }

        // Methode zum Einfügen oder Aktualisieren eines Eintrags
        public async Task<eBayAuthTokenModel?> UpsertEbayAuthTokenAsync(eBayAuthTokenModel token)
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            // Felder setzen -> vorhandenen Eintrag der Firma suchen -> aktualisieren oder neu einfügen.
            token.User_Id = Guid.Parse(databaseSupabase.Session!.User!.Id!);
            // The company must be set before the lookup, because the lookup filters on it.
            token.FirmaID = databaseSupabase.FirmenModel!.Id;

            var existing = await databaseSupabase.Client
                .From<eBayAuthTokenModel>()
                .Where(x => x.FirmaID == token.FirmaID)
                .Limit(1)
                .Single();

            // The company keeps at most one token row. An existing row is overwritten instead of a
            // second one being added.
            if (existing != null)
            {
                // Update filters on ID, so the new token takes over the stored row's ID.
                token.ID = existing.ID;

                var upd = await databaseSupabase.Client
                    .From<eBayAuthTokenModel>()
                    .Where(x => x.ID == token.ID)
                    .Update(token);

                // Returned values go through MitUtcZeiten, so every path hands back UTC-marked
                // times.
                return MitUtcZeiten(upd.Model);
            }

            var resp = await databaseSupabase.Client
                .From<eBayAuthTokenModel>()
                .Insert(token);

            return MitUtcZeiten(resp.Model);
        }

        //Methode zum Löschen eines Eintrags
        public async Task<bool> DeleteEbayAuthTokenAsync(eBayAuthTokenModel token)
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist
            var existing = await databaseSupabase.Client
                .From<eBayAuthTokenModel>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel!.Id)
                .Single();

            // Returns false when the current company has no token row. Nothing is deleted in that
            // case.
            if (existing == null || existing.FirmaID != databaseSupabase.FirmenModel!.Id)
                return false; // Nicht gefunden oder nicht berechtigt, zu löschen

            // The row to delete is chosen by the ID of the passed token, not by the ID of the row
            // found above.
            await databaseSupabase.Client
                .From<eBayAuthTokenModel>()
                .Where(x => x.ID == token.ID && x.FirmaID == databaseSupabase.FirmenModel!.Id)
                .Delete();
            return true;
        }

        public async Task DeleteAsync(int tokenId)
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist
            // The company filter means an id belonging to another company deletes nothing.
            await databaseSupabase.Client
                .From<eBayAuthTokenModel>()
                .Where(x => x.ID == tokenId && x.FirmaID == databaseSupabase.FirmenModel!.Id)
                .Delete();
        }
    }
}
