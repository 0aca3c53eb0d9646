/*
 * Reads and writes the current company's mail accounts. UpsertAsync stamps the company, fills in
 * the user for personal accounts, and saves the row by insert or update. It then writes the three
 * connection columns in a separate update and copies them onto the returned object. When
 * BrauchtMigration332 holds for the account, missing connection columns surface as
 * EmailKontoVerbindungNichtVerfuegbarException; otherwise a missing-column failure in that second
 * write is swallowed. SetStandardAsync clears the standard flag on every company account before
 * setting it on one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Supabase.Postgrest;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public class EmailKontenRepository : IEmailKontenRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailKontenRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<List<EmailKonto>> GetForCurrentFirmaAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client.From<EmailKonto>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Order("sortierung", Constants.Ordering.Ascending)
                .Get();

            // The response models are copied into a new mutable list.
            return new List<EmailKonto>(response.Models);
        }

        public async Task<EmailKonto> GetStandardAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client.From<EmailKonto>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("ist_standard", Constants.Operator.Equals, "true")
                .Get();

            // Returns the first account flagged as standard, or null when none is.
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<EmailKonto> UpsertAsync(EmailKonto konto)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // The company always comes from the session, and any value the caller set is
            // overwritten.
            konto.FirmaId = databaseSupabase.FirmenModel.Id;
            if (konto.Typ == (int)EmailKontoTyp.Persoenlich)
            {
                // A personal account without a user, or with Guid.Empty, gets the session user's
                // id. A user id that is already given is kept, and other account types are left
                // untouched.
                if (!konto.BenutzerId.HasValue || konto.BenutzerId.Value == Guid.Empty)
                {
                    konto.BenutzerId = Guid.Parse(databaseSupabase.Session.User.Id);
                }
            }

            konto.GeaendertAm = DateTime.UtcNow;

            // Ohne persistierte Verbindungsspalten waere SSL und POP3-Tage verloren.
            // Lieber frueh und verstaendlich scheitern als still falsch speichern.
            if (EmailKontoVerbindung.BrauchtMigration332(konto))
            {
                // The probe runs before any write, so the failure comes before the account row is
                // saved.
                await PruefeVerbindungsSpaltenAsync();
            }

            EmailKonto gespeichert;

            // A positive Id means an existing row. The update is also filtered by company, so an
            // id of another company matches nothing.
            if (konto.Id > 0)
            {
                var response = await databaseSupabase.Client.From<EmailKonto>()
                    .Filter("firma_id", Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Update(konto);
                // If the response is empty, the caller's object stands in for the saved row.
                gespeichert = response.Models.Count > 0 ? response.Models[0] : konto;
            }
            else
            {
                konto.ErstelltAm = DateTime.UtcNow;
                var response = await databaseSupabase.Client.From<EmailKonto>().Insert(konto);
                gespeichert = response.Models.Count > 0 ? response.Models[0] : konto;
            }

            // The server-returned id is preferred. For a new account whose insert returned
            // nothing, konto.Id is still 0, and SchreibeVerbindungAsync then writes nothing.
            await SchreibeVerbindungAsync(gespeichert.Id > 0 ? gespeichert.Id : konto.Id, konto);

            // The connection values just written are copied onto the returned object, whatever the
            // first save returned for them.
            gespeichert.Anmeldung = konto.Anmeldung;
            gespeichert.EmpfangProtokoll = konto.EmpfangProtokoll;
            gespeichert.Pop3ServerTage = konto.Pop3ServerTage;
            return gespeichert;
        }

        private async Task PruefeVerbindungsSpaltenAsync()
        {
            try
            {
                // A minimal query naming just the connection columns acts as a probe. IstFehlend
                // decides which exceptions count as missing columns; any other exception
                // propagates unchanged.
                await databaseSupabase.Client.From<EmailKonto>()
                    .Select("id,anmeldung,empfang_protokoll,pop3_server_tage")
                    .Filter("firma_id", Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Limit(1)
                    .Get();
            }
            catch (Exception ex) when (EmailKontoVerbindungNichtVerfuegbarException.IstFehlend(ex))
            {
                throw new EmailKontoVerbindungNichtVerfuegbarException(ex);
            }
        }

        private async Task SchreibeVerbindungAsync(int id, EmailKonto konto)
        {
            // Without a positive id there is no row to address.
            if (id <= 0)
            {
                return;
            }

            try
            {
                // Only the three connection columns are set, on the row matching both id and
                // company.
                await databaseSupabase.Client.From<EmailKonto>()
                    .Filter("id", Constants.Operator.Equals, id)
                    .Filter("firma_id", Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Set(x => x.Anmeldung, konto.Anmeldung)
                    .Set(x => x.EmpfangProtokoll, konto.EmpfangProtokoll)
                    .Set(x => x.Pop3ServerTage, konto.Pop3ServerTage)
                    .Update();
            }
            catch (Exception ex) when (EmailKontoVerbindungNichtVerfuegbarException.IstFehlend(ex))
            {
                // If the columns are missing but the account does not need them, the exception is
                // swallowed and the save still succeeds.
                if (EmailKontoVerbindung.BrauchtMigration332(konto))
                {
                    throw new EmailKontoVerbindungNichtVerfuegbarException(ex);
                }
            }
        }

        public async Task DeleteAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // The company filter keeps an id belonging to another company from being deleted.
            await databaseSupabase.Client.From<EmailKonto>()
                .Filter("id", Constants.Operator.Equals, id)
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Delete();
        }

        public async Task SetStandardAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // Zuerst alle bisherigen Standards loeschen, dann den neuen setzen
            await databaseSupabase.Client.From<EmailKonto>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Set(x => x.IstStandard, false)
                .Update();

            // The clear and the set are separate updates. If id is not in the company, the second
            // update matches nothing and the company is left with no standard account.
            await databaseSupabase.Client.From<EmailKonto>()
                .Filter("id", Constants.Operator.Equals, id)
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Set(x => x.IstStandard, true)
                .Update();
        }
    }
}
