/*
 * Reads and writes the BenutzerFirma rows that link users to firms through the Supabase client
 * held by the shared DatabaseSupabase instance. Every method that talks to the database first
 * awaits EnsureSessionValidAsync before building its query. Several queries take the firm from
 * databaseSupabase.FirmenModel, so that model must be set before they run. Three members throw
 * NotSupportedException, one always completes with null, and the rest add, read, update or delete
 * rows.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public class BenutzerFirmaRepository : IBenutzerFirmaRepository
    {
        private readonly DatabaseSupabase databaseSupabase;
        public BenutzerFirmaRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }
        /// <summary>
        /// Returns only the rows whose Firma_Id equals the currently loaded firm's Id, wrapped in a
        /// new ObservableCollection that can be bound directly.
        /// </summary>
        public async Task<ObservableCollection<BenutzerFirma>> GetBenutzerFirmenAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var list = await databaseSupabase.Client
            .From<BenutzerFirma>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
            .Get();

            return new ObservableCollection<BenutzerFirma>(list.Models);
        }

        /// <summary>
        /// Only User_Id is taken from the passed model; the firm comes from the current
        /// FirmenModel, not from model.Firma_Id.
        /// </summary>
        public async Task DeleteBenutzerFirmaAsync(BenutzerFirma model)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
            .From<BenutzerFirma>()
            .Where(x => x.User_Id == model.User_Id && x.Firma_Id == databaseSupabase.FirmenModel!.Id)
            .Delete();
        }

        public async Task SetAktivAsync(int id, bool aktiv)
        {
            // Ids of zero or below are rejected before any session check or network call.
            if (id <= 0)
                throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht (de)aktiviert werden.");

            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<BenutzerFirma>()
                .Where(x => x.Id == id)
                .Set(x => x.Aktiv, aktiv)
                .Update();
        }

        /// <summary>
        /// Guid.Parse throws if user.Id is not a valid GUID string. A blank rolle falls back to
        /// "Hauptbesitzer". Timestamps use local time, and the licence runs one year from now; for
        /// example, a call at noon on 1 March ends at noon on 1 March of the next year.
        /// </summary>
        public async Task<BenutzerFirma?> AddNewUser(Supabase.Gotrue.User user, int firma_id, string rolle = "Hauptbesitzer")
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var model = new BenutzerFirma
            {
                User_Id = Guid.Parse(user.Id!),
                Firma_Id = firma_id,
                Benutzername = user!.Email,
                Rolle = string.IsNullOrWhiteSpace(rolle) ? "Hauptbesitzer" : rolle,
                Aktiv = true,
                Eingeladen_Am = DateTime.Now,
                Created_At = DateTime.Now,
                Notiz = "",
                LizenzEndetAm = DateTime.Now.AddYears(1),
                Lizenzkey = null
            };

            var response = await databaseSupabase.Client
            .From<BenutzerFirma>()
            .Insert(model);

            return response!.Model;
        }

        public async Task<BenutzerFirma?> UpdateUserAsync(BenutzerFirma bearbeitet)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
            .From<BenutzerFirma>()
            .Where(x => x.User_Id == bearbeitet.User_Id && x.Firma_Id == bearbeitet.Firma_Id)
            .Update(bearbeitet);

            return response!.Model!;
        }

        /// <summary>
        /// Unlike AddNewUser, this sets only a few fields, uses UTC for Eingeladen_Am, and returns
        /// the first inserted model or null.
        /// </summary>
        public async Task<BenutzerFirma?> AddNewUserByEmailAsync(string email, int firma_id, string? lizenzkey = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var model = new BenutzerFirma
            {
                Firma_Id = firma_id,
                Benutzername = email,
                Rolle = "Mitarbeiter",
                Eingeladen_Am = DateTime.UtcNow,
                Email = email
            };

            // A key made only of whitespace leaves Lizenzkey untouched; any other key is stored
            // trimmed.
            if (!string.IsNullOrWhiteSpace(lizenzkey))
            {
                model.Lizenzkey = lizenzkey.Trim();
            }

            var response = await databaseSupabase.Client
                .From<BenutzerFirma>()
                .Insert(model);

            return response.Models.FirstOrDefault();
        }

        /// <summary>
        /// Always completes with null and does not query the database.
        /// </summary>
        public Task<string?> GetInviteLizenzkeyByEmailAsync(string email)
        {
            return Task.FromResult<string?>(null);
        }

        /// <summary>
        /// Matches the given email against the Benutzername column, not Email, limited to the firm
        /// id passed in.
        /// </summary>
        public async Task<bool> ExistsForEmailAsync(string email, int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var result = await databaseSupabase.Client
                .From<BenutzerFirma>()
                .Where(x => x.Benutzername == email && x.Firma_Id == id)
                .Limit(1)
                .Get();

            return result.Models.Count > 0;
        }

        public Task<LoginKennungErgebnis> ChangeOwnLoginIdentifierAsync(Guid userId, string currentPassword, string newIdentifier)
            => throw new NotSupportedException("Das Ändern der Login-Kennung ist nur im SQL-Server-Modus verfügbar.");

        public Task<PasswortSetzenErgebnis> SetzePasswortAlsAdminAsync(int firmenBenutzerId, string neuesPasswort)
            => throw new NotSupportedException("Das Setzen fremder Passwörter ist nur im SQL-Server-Modus verfügbar — in der Cloud verwaltet Supabase Auth die Passwörter.");

        public Task UpdateLizenzkeyAsync(int id, string lizenzkey)
            => throw new NotSupportedException("Das Ändern des Lizenzschlüssels ist nur im SQL-Server-Modus verfügbar.");

        public async Task<BenutzerFirma?> UpdateUserPermissionsAsync(BenutzerFirma benutzer)
        {
            // Update der Rechte in der bestehenden Firma
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<BenutzerFirma>()
                .Where(x => x.User_Id == benutzer.User_Id && x.Firma_Id == benutzer.Firma_Id)
                .Update(benutzer);

            // If the update returns no model, the caller gets back the object it passed in instead
            // of null.
            return response!.Model ?? benutzer;
        }

        public async Task UpdatePinAsync(Guid userId, string pin)
        {
            if (userId == Guid.Empty) throw new ArgumentException("userId leer", nameof(userId));

            await databaseSupabase.EnsureSessionValidAsync();
            // A blank pin is stored as null; any other pin is trimmed, so " 1234 " becomes "1234".
            // The filter is on User_Id only, so every firm row of that user gets the same pin.
            var pinValue = string.IsNullOrWhiteSpace(pin) ? null : pin.Trim();

            await databaseSupabase.Client
                .From<BenutzerFirma>()
                .Where(x => x.User_Id == userId)
                .Set(x => x.Pin, pinValue)
                .Update();
        }
    }
}
