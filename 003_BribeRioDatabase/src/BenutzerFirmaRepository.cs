/*
 * Reads and writes company-membership rows (BenutzerFirma) through the Supabase client held by a
 * shared DatabaseSupabase object, which also supplies the current company, the session and the
 * current membership. The public methods that reach the database first await
 * EnsureSessionValidAsync and then build a PostgREST query on the BenutzerFirma table. The PIN
 * methods first call a named database function through Rpc. When the error text shows that
 * function is unknown, they fall back to reading and writing the Pin column directly, using
 * private helpers for the own user id, the stored PIN and role checks. Four operations are not
 * provided here and throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Supabase.Gotrue;
using Supabase.Postgrest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database
{
    /// <summary>
    /// Supabase-backed implementation of IBenutzerFirmaRepository; its methods keep no state of
    /// their own beyond the shared database object.
    /// </summary>
    public class BenutzerFirmaRepository : IBenutzerFirmaRepository
    {
        /// <summary>
        /// Shared connection object: gives the Client for queries and the current FirmenModel,
        /// CurrentBenutzerFirma and Session that scope several queries.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        public BenutzerFirmaRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Loads the membership rows of the company currently set in FirmenModel, wrapped in a new
        /// ObservableCollection for binding.
        /// </summary>
        public async Task<ObservableCollection<BenutzerFirma>> GetBenutzerFirmenAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var from = databaseSupabase.Client.From<BenutzerFirma>();
            var selectQuery = from.Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id);

            var response = await selectQuery.Get();

            return new ObservableCollection<BenutzerFirma>(response.Models);
        }

        /// <summary>
        /// Deletes one row by its Id. A null model or an Id of zero or below is rejected before any
        /// database call.
        /// </summary>
        public async Task DeleteBenutzerFirmaAsync(BenutzerFirma model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (model.Id <= 0) throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht gelöscht werden.");

            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client.From<BenutzerFirma>()
                .Where(x => x.Id == model.Id)
                .Delete();
        }

        /// <summary>
        /// Sets the Aktiv flag of the row with this Id. The filter is the Id alone, with no company
        /// condition.
        /// </summary>
        public async Task SetAktivAsync(int id, bool aktiv)
        {
            if (id <= 0) throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht (de)aktiviert werden.");

            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client.From<BenutzerFirma>()
                .Where(x => x.Id == id)
                .Set(x => x.Aktiv, aktiv)
                .Update();
        }

        /// <summary>
        /// Updates master data and telephone in up to two separate updates. A null argument means
        /// "leave unchanged". Returns false when an update matched no row, for example because the
        /// Id belongs to another company.
        /// </summary>
        public async Task<bool> UpdateStammdatenAsync(int id, string vorname, string nachname, string notiz,
            string einladungsadresse = null, string telefon = null)
        {
            if (id <= 0) throw new InvalidOperationException("BenutzerFirma ohne Id kann nicht gespeichert werden.");

            // Stammdaten nur speichern, wenn mindestens eine Angabe übergeben wurde.
            bool ohneStammdaten = vorname == null && nachname == null && notiz == null
                && string.IsNullOrWhiteSpace(einladungsadresse);
            // Nothing to write: reports success without checking the session or touching the
            // database.
            if (ohneStammdaten && telefon == null) return true;

            await databaseSupabase.EnsureSessionValidAsync();
            // Zero when no company is loaded; the company filter below is then left out.
            int firma = databaseSupabase.FirmenModel?.Id ?? 0;

            if (!ohneStammdaten)
            {
                var table = databaseSupabase.Client.From<BenutzerFirma>().Where(x => x.Id == id);
                // Limits the update to the current company, so an Id from another company matches
                // nothing and the method returns false.
                if (firma > 0) table = table.Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firma.ToString());
                if (vorname != null) table = table.Set(x => x.Vorname, vorname);
                if (nachname != null) table = table.Set(x => x.Nachname, nachname);
                if (notiz != null) table = table.Set(x => x.Notiz, notiz);
                // Die Einladungsadresse gilt nur für Einträge ohne verknüpftes Benutzerkonto: Email und
                // Benutzername ziehen nach.
                if (!string.IsNullOrWhiteSpace(einladungsadresse))
                {
                    string adresse = einladungsadresse.Trim();
                    table = table.Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, Guid.Empty.ToString())
                        .Set(x => x.Email, adresse).Set(x => x.Benutzername, adresse);
                }
                // Zero returned models means the Id, company or user_id filter excluded the row.
                var aktualisiert = await table.Update();
                if (aktualisiert.Models.Count == 0) return false;
            }

            if (telefon != null)
            {
                // A second, separate update, so a telephone failure cannot undo the master data
                // already written above.
                var table = databaseSupabase.Client.From<BenutzerFirma>().Where(x => x.Id == id);
                if (firma > 0) table = table.Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firma.ToString());
                try
                {
                    // The result now depends only on whether this update matched a row.
                    var aktualisiert = await table.Set(x => x.Telefon, telefon).Update();
                    return aktualisiert.Models.Count > 0;
                }
                catch (Exception ex) when (BenutzerTelefonNichtVerfuegbarException.IstFehlend(ex))
                {
                    // Only errors that the exception's own IstFehlend check recognises are
                    // wrapped; all other errors propagate unchanged.
                    throw new BenutzerTelefonNichtVerfuegbarException(ex);
                }
            }

            return true;
        }

        /// <summary>
        /// Creates an active membership for an authenticated Supabase user, with a licence end one
        /// year after now and an empty note. Guid.Parse throws when user.Id is not a GUID. A blank
        /// rolle falls back to "Hauptbesitzer".
        /// </summary>
        public async Task<BenutzerFirma> AddNewUser(User user, int firma_id, string rolle = "Hauptbesitzer")
        {
            await databaseSupabase.EnsureSessionValidAsync();

            BenutzerFirma bf = new()
            {
                User_Id = Guid.Parse(user.Id),
                Firma_Id = firma_id,
                Benutzername = user.Email,
                Rolle = string.IsNullOrWhiteSpace(rolle) ? "Hauptbesitzer" : rolle,
                Aktiv = true,
                Eingeladen_Am = DateTime.Now,
                Created_At = DateTime.Now,
                Notiz = "",

                LizenzEndetAm = DateTime.Now.AddYears(1),
                Lizenzkey = null
            };
            var response = await databaseSupabase.Client.From<BenutzerFirma>().Insert(bf);

            return response.Model;
        }



        /// <summary>
        /// Writes the whole edited model to the row matched by User_Id and Firma_Id rather than by
        /// Id.
        /// </summary>
        public async Task<BenutzerFirma> UpdateUserAsync(BenutzerFirma bearbeitet)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<BenutzerFirma>()
                .Where(x => x.User_Id == bearbeitet.User_Id && x.Firma_Id == bearbeitet.Firma_Id)
                .Update(bearbeitet);
            return response.Model;
        }

        /// <summary>
        /// Creates an invitation row by email with the role "Mitarbeiter". User_Id is not set, and
        /// a licence key is stored trimmed only when it is not blank.
        /// </summary>
        public async Task<BenutzerFirma> AddNewUserByEmailAsync(string email, int firma_id, string lizenzkey = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            
            var neuerBenutzer = new BenutzerFirma
            {
                Firma_Id = firma_id,
                Benutzername = email,
                Rolle = "Mitarbeiter",      // Standard-Rolle, kann später im UI geändert werden
                Eingeladen_Am = DateTime.UtcNow,
                Email = email
            };

            if (!string.IsNullOrWhiteSpace(lizenzkey))
                neuerBenutzer.Lizenzkey = lizenzkey.Trim();

            // Insert in die Datenbank
            var response = await databaseSupabase.Client.From<BenutzerFirma>().Insert(neuerBenutzer);

            // Ausgabe des neuen Benutzers
            return response.Models.FirstOrDefault();
        }

        /// <summary>
        /// In Supabase nicht angebunden: liefert immer <c>null</c>.
        /// </summary>
        public Task<string> GetInviteLizenzkeyByEmailAsync(string email) => Task.FromResult<string>(null);

        // Prüft, ob ein Benutzerfirma-Eintrag mit dem angegebenen Email bereits in der Firma vorhanden ist
        public async Task<bool> ExistsForEmailAsync(string email, int id)
        {
            // Checks whether the email is already used in the company given by id. The match is
            // against Benutzername, not the Email column.
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client
                .From<BenutzerFirma>()
                .Where(x => x.Benutzername == email && x.Firma_Id == id)
                .Limit(1)
                .Get();
            // Limit(1) keeps the query to one row; any row counts as present.
            return result.Models.Count > 0;
        }

        /// <summary>
        /// Nicht verfügbar: das Ändern der Login-Kennung gibt es nur im SQL-Server-Modus.
        /// </summary>
        public Task<LoginKennungErgebnis> ChangeOwnLoginIdentifierAsync(Guid userId, string currentPassword, string newIdentifier)
        {
            // Always throws; callers must expect NotSupportedException in this mode.
            throw new NotSupportedException("Das Ändern der Login-Kennung ist nur im SQL-Server-Modus verfügbar.");
        }

        /// <summary>
        /// Nicht verfügbar: in der Cloud verwaltet Supabase Auth die Passwörter.
        /// </summary>
        public Task<PasswortSetzenErgebnis> SetzePasswortAlsAdminAsync(int firmenBenutzerId, string neuesPasswort)
        {
            // Always throws, because passwords are handled by Supabase Auth here.
            throw new NotSupportedException("Das Setzen fremder Passwörter ist nur im SQL-Server-Modus verfügbar — "
                + "in der Cloud verwaltet Supabase Auth die Passwörter.");
        }

        /// <summary>
        /// Nicht verfügbar: das Ändern des Lizenzschlüssels gibt es nur im SQL-Server-Modus.
        /// </summary>
        public Task UpdateLizenzkeyAsync(int id, string lizenzkey)
        {
            // Always throws in this mode.
            throw new NotSupportedException("Das Ändern des Lizenzschlüssels ist nur im SQL-Server-Modus verfügbar.");
        }

        /// <summary>
        /// Always throws in this mode.
        /// </summary>
        public Task<BenutzerFirma> AddNewUserAsync(Guid userId, string email, int firma_id, string rolle = "Mitarbeiter")
        {
            throw new NotSupportedException("Das Anlegen eines Benutzers über die Kennung ist in Supabase nicht angebunden.");
        }

        // Berechtigungen speichern
        public async Task<BenutzerFirma> UpdateUserPermissionsAsync(BenutzerFirma benutzer)
        {
            // Same matching as UpdateUserAsync: by User_Id and Firma_Id, with the whole model
            // written.
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<BenutzerFirma>()
                .Where(x => x.User_Id == benutzer.User_Id && x.Firma_Id == benutzer.Firma_Id)
                .Update(benutzer);
            // When the response carries no model, the passed object is returned so callers always
            // get a non-null value.
            return response.Model ?? benutzer;
        }

        /// <summary>
        /// Sets or clears the PIN of every row with this user id, with no company filter. A blank
        /// pin is stored as null, which is how the fallbacks below clear it.
        /// </summary>
        public async Task UpdatePinAsync(Guid userId, string pin)
        {
            if (userId == Guid.Empty) throw new ArgumentException("userId leer", nameof(userId));
            await databaseSupabase.EnsureSessionValidAsync();
            string wert = string.IsNullOrWhiteSpace(pin) ? null : pin.Trim();
            await databaseSupabase.Client.From<BenutzerFirma>()
                .Where(x => x.User_Id == userId)
                .Set(x => x.Pin, wert)
                .Update();
        }

        /// <summary>
        /// Lets an admin or owner clear another member's PIN. Missing session data yields
        /// KeineBerechtigung before any request is made.
        /// </summary>
        public async Task<PinEntfernenErgebnis> EntfernePinAlsAdminAsync(int firmenBenutzerId)
        {
            if (firmenBenutzerId <= 0) throw new ArgumentException("firmenBenutzerId fehlt", nameof(firmenBenutzerId));

            await databaseSupabase.EnsureSessionValidAsync();
            Guid ich = databaseSupabase.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
            int firma = databaseSupabase.FirmenModel?.Id ?? 0;
            if (ich == Guid.Empty || firma <= 0) return PinEntfernenErgebnis.KeineBerechtigung;

            // Die PIN wird über eine Datenbank-Funktion entfernt, die auch die Berechtigung prüft.
            try
            {
                var antwort = await databaseSupabase.Client.Rpc("benutzer_pin_entfernen_als_admin", new Dictionary<string, object>
                {
                    ["p_firma_id"] = firma,
                    ["p_firmen_benutzer_id"] = firmenBenutzerId,
                });
                // The function answers with a JSON string. Any unknown or empty answer is mapped
                // to KeineBerechtigung.
                switch (RpcText(antwort?.Content))
                {
                    case "erfolg": return PinEntfernenErgebnis.Erfolg;
                    case "kein_benutzer": return PinEntfernenErgebnis.KeinBenutzer;
                    case "inhaber_geschuetzt": return PinEntfernenErgebnis.InhaberGeschuetzt;
                    default: return PinEntfernenErgebnis.KeineBerechtigung;
                }
            }
            catch (Exception ex) when (OhnePinFunktionen(ex))
            {
                // Die Funktion gibt es noch nicht: Rückfall auf den direkten Weg über die Tabelle.
                var zeilen = (await databaseSupabase.Client.From<BenutzerFirma>()
                    .Where(x => x.Firma_Id == firma)
                    .Get()).Models;
                // Fallback permission check in code: the caller's own row in this company must
                // hold an admin or owner role.
                var ichBin = zeilen.FirstOrDefault(b => b.User_Id == ich);
                if (ichBin == null || !IstAdminOderBesitzer(ichBin.Rolle))
                    return PinEntfernenErgebnis.KeineBerechtigung;
                var ziel = zeilen.FirstOrDefault(b => b.Id == firmenBenutzerId);
                // Rows without a linked account and the caller's own row cannot be targeted here.
                if (ziel == null || ziel.User_Id == Guid.Empty || ziel.User_Id == ich)
                    return PinEntfernenErgebnis.KeinBenutzer;
                // Only an owner may clear another owner's PIN. For example, an "Admin" targeting a
                // "Hauptbesitzer" gets InhaberGeschuetzt.
                if (IstBesitzer(ziel.Rolle) && !IstBesitzer(ichBin.Rolle))
                    return PinEntfernenErgebnis.InhaberGeschuetzt;
                // An empty string clears the PIN through UpdatePinAsync; the target's PIN is
                // removed in all of that user's rows.
                await UpdatePinAsync(ziel.User_Id, string.Empty);
                return PinEntfernenErgebnis.Erfolg;
            }
        }

        /// <summary>Fragt die Datenbank, ob für den angemeldeten Benutzer eine PIN gesetzt ist. Fehlt die
        /// Datenbank-Funktion, wird die gespeicherte PIN direkt gelesen.</summary>
        public async Task<bool> HatEigenePinAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            try
            {
                // The database function reports the PIN state without sending the PIN back;
                // PinPruefung interprets its answer.
                var antwort = await databaseSupabase.Client.Rpc("benutzer_pin_stand", null);
                return PinPruefung.HatPinLautStand(antwort?.Content);
            }
            catch (Exception ex) when (OhnePinFunktionen(ex))
            {
                // Die Funktion gibt es noch nicht.
                return PinFormat.IsEnabled(await EigeneKlartextPinAsync());
            }
        }

        /// <summary>Prüft die PIN des angemeldeten Benutzers über eine Datenbank-Funktion. Fehlt die Funktion,
        /// wird mit der gespeicherten PIN verglichen.</summary>
        public async Task<PinPruefung> PruefeEigenePinAsync(string pin)
        {
            // The entered PIN is sent to the database function, and an empty string stands in for
            // null.
            await databaseSupabase.EnsureSessionValidAsync();
            try
            {
                var antwort = await databaseSupabase.Client.Rpc("benutzer_pin_pruefen",
                    new Dictionary<string, object> { ["p_pin"] = pin ?? string.Empty });
                return PinPruefung.AusAntwort(antwort?.Content);
            }
            catch (Exception ex) when (OhnePinFunktionen(ex))
            {
                // Die Funktion gibt es noch nicht: Vergleich mit der gespeicherten PIN.
                string gesetzt = await EigeneKlartextPinAsync();
                // Without a stored PIN the answer is KeinePin rather than Falsch.
                if (!PinFormat.IsEnabled(gesetzt)) return PinPruefung.KeinePin;
                return PinFormat.Matches(pin, gesetzt) ? PinPruefung.Richtig : PinPruefung.Falsch;
            }
        }

        /// <summary>Setzt, ändert und löscht die eigene PIN über eine Datenbank-Funktion. Fehlt die Funktion,
        /// wird die PIN direkt in der Tabelle gespeichert.</summary>
        public async Task<PinPruefung> SetzeEigenePinAsync(string bisherige, string neue)
        {
            // A blank new PIN means deleting it; anything else must pass PinFormat.IsValid before
            // any database call.
            string neuePin = string.IsNullOrWhiteSpace(neue) ? null : neue.Trim();
            if (neuePin != null && !PinFormat.IsValid(neuePin))
                throw new ArgumentException("Die PIN muss aus 4 bis 8 Ziffern bestehen.", nameof(neue));

            await databaseSupabase.EnsureSessionValidAsync();
            try
            {
                var antwort = await databaseSupabase.Client.Rpc("benutzer_pin_setzen", new Dictionary<string, object>
                {
                    ["p_bisherige"] = bisherige ?? string.Empty,
                    ["p_neue"] = neuePin ?? string.Empty, // '' = Löschen
                });
                return PinPruefung.AusAntwort(antwort?.Content);
            }
            catch (Exception ex) when (OhnePinFunktionen(ex))
            {
                // Die Funktion gibt es noch nicht: die bisherige PIN prüfen und direkt speichern.
                string gesetzt = await EigeneKlartextPinAsync();
                // When a PIN exists, the old one must match before it can be changed or deleted.
                // Example: stored "1234", bisherige "0000" gives Falsch and nothing is written.
                if (PinFormat.IsEnabled(gesetzt))
                {
                    if (!PinFormat.Matches(bisherige ?? string.Empty, gesetzt)) return PinPruefung.Falsch;
                }
                else if (neuePin == null)
                    return PinPruefung.KeinePin;

                // With no stored PIN and a new one given, it is saved without a previous PIN. An
                // empty new value clears it through UpdatePinAsync.
                await UpdatePinAsync(EigeneKennung(), neuePin ?? string.Empty);
                return PinPruefung.Richtig;
            }
        }

        /// <summary>Die eigene Kennung — ohne sie gibt es keine Zeile, die sich ansprechen liesse.</summary>
        private Guid EigeneKennung()
        {
            // The id comes from the Supabase session user. A missing, unparsable or empty id
            // throws instead of returning Guid.Empty.
            if (!Guid.TryParse(databaseSupabase.Session?.User?.Id, out Guid ich) || ich == Guid.Empty)
                throw new InvalidOperationException("Keine angemeldete Kennung.");
            return ich;
        }

        /// <summary>Liest die gespeicherte PIN des angemeldeten Benutzers in der aktuellen Firma. Ein leerer Text,
        /// wenn keine gesetzt ist.</summary>
        private async Task<string> EigeneKlartextPinAsync()
        {
            // The company comes from the current membership first, then from the loaded company.
            // When both are missing, no company filter is applied and rows from every company of
            // the user are considered.
            int firma = databaseSupabase.CurrentBenutzerFirma?.Firma_Id ?? databaseSupabase.FirmenModel?.Id ?? 0;
            var abfrage = databaseSupabase.Client.From<BenutzerFirma>()
                .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, EigeneKennung().ToString());
            if (firma > 0) abfrage = abfrage.Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firma);
            var antwort = await abfrage.Get();
            // Takes the first PIN that PinFormat counts as set and ignores empty ones. An empty
            // string stands for "no PIN".
            return antwort.Models.Select(b => b.Pin).FirstOrDefault(PinFormat.IsEnabled) ?? string.Empty;
        }

        /// <summary>Steht der gemeldete Fehler dafür, dass die Datenbank die PIN-Funktionen nicht kennt
        /// (PostgREST <c>PGRST202</c> bzw. „could not find the function").</summary>
        internal static bool OhnePinFunktionen(Exception ex)
        {
            // The error text is taken through the campaign exception's Fehlertext helper and then
            // searched for the PostgREST code or the message.
            string text = InventurKampagnenNichtVerfuegbarException.Fehlertext(ex);
            return text.Contains("PGRST202", StringComparison.Ordinal)
                || text.Contains("could not find the function", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Der JSON-Text eines skalaren RPC-Ergebnisses. Leer, wenn die Antwort nichts Lesbares enthält.</summary>
        private static string RpcText(string inhalt)
        {
            // Only a JSON string value counts. For example, the content "\"erfolg\"" gives erfolg,
            // while a number, object or JSON null gives an empty string.
            if (!string.IsNullOrWhiteSpace(inhalt)
                && JToken.Parse(inhalt) is JValue skalar
                && skalar.Type == JTokenType.String)
            {
                return (string)skalar ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Owners count as admins here. The comparison ignores case, so "admin" also matches.
        /// </summary>
        private static bool IstAdminOderBesitzer(string rolle)
            => IstBesitzer(rolle) || string.Equals(rolle, "Admin", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both "Hauptbesitzer" and "Owner" count as owner, ignoring case.
        /// </summary>
        private static bool IstBesitzer(string rolle)
            => string.Equals(rolle, "Hauptbesitzer", StringComparison.OrdinalIgnoreCase)
               || string.Equals(rolle, "Owner", StringComparison.OrdinalIgnoreCase);
    }
}
