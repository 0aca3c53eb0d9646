/*
 * Stores and reads dunning notices (Mahnungen) through the Supabase Postgrest client, always
 * scoped to the current firm. Alongside plain CRUD, it guards against double processing with two
 * helper tables: a per-Mahnbeleg dispatch reservation and a per-invoice dunning-level assignment.
 * Both tables use the same pattern: insert first, then on a unique violation read the existing row
 * and change it only through a version-filtered update, retried a few times. When those tables or
 * newer columns are missing, the methods fall back to notice markers or return "not available"
 * results. PruefeSchutzAsync reports which of these server-side safeguards exist, through an RPC
 * or, if that function is missing, through read-only probes.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.Database.SupabaseRepository;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Mahnwesen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database
{
    public class MahnwesenRepositorySupabase : IMahnwesenRepository
    {
        /// <summary>
        /// Supplies the Postgrest client, session refresh and the current firm and user; every
        /// method calls EnsureSessionValidAsync before it touches the client.
        /// </summary>
        private readonly DatabaseSupabase _db;

        /// <summary>
        /// A null database throws here, so the members below never need to check _db for null.
        /// </summary>
        public MahnwesenRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Seitengröße für die Mahnungs-Abfragen.
        /// </summary>
        internal const int Seite = 1000;

        /// <summary>
        /// RPC name of the safeguard check; LiesSchutzStatus also uses it to recognise a response
        /// wrapped under the function name.
        /// </summary>
        internal const string SchutzStatusRpc = "mahnwesen_schutz_status";

        /// <summary>
        /// Asks PostgREST to return the affected rows, so a conditional insert or update can be
        /// judged by whether Models is empty: an empty result means the filters matched nothing.
        /// </summary>
        private static readonly QueryOptions MitAntwort = new QueryOptions
        {
            Returning = QueryOptions.ReturnType.Representation
        };

        /// <summary>
        /// Falls back to 0 when no firm model is loaded, so the CRUD queries then simply match no
        /// rows; the reservation and level methods use GetFirmaIdOrThrow instead.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        /// <summary>
        /// Guid.Empty when no user is known; UserIdOderNull is the nullable counterpart used for
        /// the helper tables.
        /// </summary>
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        // ========================
        // Basics
        // ========================

        public async Task<ObservableCollection<MahnungModel>> GetMahnungenAsync()
        {
            // Copying the firm id into a local keeps every page query on the same firm, even if
            // the property changes while the pages are being read.
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;

            // Seitenweise lesen: ein festes .Limit(1000) kappte die Mahnungstabelle still.
            var gelesen = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
            {
                // Keyset paging: each call asks for at most Seite rows with an Id above the given
                // cursor, in ascending Id order, so the last row's Id can serve as the next
                // cursor.
                var antwort = await _db.Client.From<MahnungVersandSupabaseModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(0, Seite - 1)
                    .Get();
                return antwort.Models;
            }, m => m.Id);

            // The caller gets the newest MahnDatum first; on equal dates the higher Id comes
            // first.
            return new ObservableCollection<MahnungModel>(
                gelesen
                .OrderByDescending(m => m.MahnDatum)
                .ThenByDescending(m => m.Id)
                .Select(m => m.ToModel()));
        }

        public async Task<MahnungModel> AddMahnungAsync(MahnungModel m)
        {
            await _db.EnsureSessionValidAsync();

            // The firm id is always overwritten with the current firm, whatever the model carried.
            var entity = MahnungVersandSupabaseModel.FromModel(m);
            entity.FirmaId = FirmaId;

            // Die Anlage der Mahnung schreibt ihren Bearbeiter mit.
            entity.UserId = UserId;

            var insertResult = await _db.Client.From<MahnungVersandSupabaseModel>().Insert(entity);
            // First throws InvalidOperationException if the insert returned no row; nothing has
            // been copied back to the model at that point.
            var created = insertResult.Models.First();

            // The server-assigned Id, firm and user are written back into the caller's model,
            // which is then returned as the same instance.
            m.Id = created.Id;
            m.FirmaId = created.FirmaId;
            m.UserId = created.UserId;

            // Zahlungsfrist mit setzen.
            await SetzeZahlungsfristAsync(m);

            return m;
        }

        public async Task UpdateMahnungAsync(MahnungModel m)
        {
            await _db.EnsureSessionValidAsync();

            var firmaId = FirmaId;

            var entity = MahnungVersandSupabaseModel.FromModel(m);
            entity.FirmaId = firmaId;
            // Filtering on both Id and firm means an Id belonging to another firm updates nothing
            // and raises no error.
            await _db.Client
                .From<MahnungVersandSupabaseModel>()
                .Where(x => x.Id == entity.Id && x.FirmaId == firmaId)
                .Update(entity);

            // The payment deadline is written in a separate update, after the main row.
            await SetzeZahlungsfristAsync(m);
        }

        /// <summary>
        /// Legt die Versandzeile eines Mahnbelegs an — höchstens einmal je Mahnbeleg.
        /// </summary>
        public async Task<MahnVersandEintrag> RegistriereVersandAsync(MahnungModel m)
        {
            ArgumentNullException.ThrowIfNull(m);
            // Rejects a null or non-positive MahnbelegId before any database call, for example
            // MahnbelegId 0.
            if (m.MahnbelegId is not { } beleg || beleg <= 0)
                throw new ArgumentException("Ein Versand braucht den Mahnbeleg (MahnbelegId).", nameof(m));

            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;

            // Returns early when the receipt already has a row. The flags of the result differ by
            // path: existing row (false, true, false), new row (true, true, false), marker
            // fallback (true, false, and whether a further row exists).
            var vorhanden = await SucheVersandzeileAsync(beleg);
            if (vorhanden is not null)
                return new MahnVersandEintrag(vorhanden, false, true, false);

            var entity = MahnungVersandSupabaseModel.FromModel(m);
            entity.FirmaId = firmaId;
            entity.UserId = UserId;
            try
            {
                var insertResult = await _db.Client.From<MahnungVersandSupabaseModel>().Insert(entity);
                var created = insertResult.Models.First();

                m.Id = created.Id;
                m.FirmaId = created.FirmaId;
                m.UserId = created.UserId;

                await SetzeZahlungsfristAsync(m);
                return new MahnVersandEintrag(m, true, true, false);
            }
            catch (Exception ex) when (DbUniqueViolation.IstPostgrest(Fehlertext(ex)))
            {
                // Parallel angelegt — die bestehende Zeile lesen.
                var bestehend = await SucheVersandzeileAsync(beleg)
                                ?? throw new InvalidOperationException(
                                    "Registerzeile des Versands weder angelegt noch lesbar.", ex);
                return new MahnVersandEintrag(bestehend, false, true, false);
            }
            catch (Exception ex) when (IstVersandbezugFehlend(Fehlertext(ex)))
            {
                // Ohne Versandbezug-Spalten: Marke in der Notiz führen und normal anlegen.
                MahnSchutzRueckfall.Melde(firmaId);
                // With an empty note, the note becomes the full marker; otherwise the marker part
                // is appended once. An ordinal Contains check stops a second append when the
                // method is called again for the same receipt.
                if (string.IsNullOrWhiteSpace(m.Notiz))
                    m.Notiz = MahnRegisterMarke.Notiz(beleg, m.MahnStufe);
                else if (!m.Notiz.Contains(MahnRegisterMarke.Teil(beleg), StringComparison.Ordinal))
                    m.Notiz = m.Notiz.TrimEnd() + " " + MahnRegisterMarke.Teil(beleg);

                // AddMahnungAsync checks the session again and then performs its own insert and
                // deadline update.
                var angelegt = await AddMahnungAsync(m);
                // Since no unique key protects the marker fallback, a second row for the same
                // receipt is looked for and reported in the result instead of being prevented.
                var weitere = await HatWeitereVersandzeileAsync(beleg, angelegt.Id);
                return new MahnVersandEintrag(angelegt, true, false, weitere);
            }
        }

        /// <summary>
        /// Counts only rows other than the caller's own and not in status Offen that belong to the
        /// receipt. Any exception during loading yields false, so this check never breaks a
        /// registration.
        /// </summary>
        private async Task<bool> HatWeitereVersandzeileAsync(int mahnbelegId, int eigeneId)
        {
            try
            {
                var alle = await GetMahnungenAsync();
                return alle.Any(z => z.Id != eigeneId
                                     && z.Status != MahnStatus.Offen
                                     && MahnRegisterMarke.GehoertZu(z, mahnbelegId));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads every notice of the firm and filters in memory. Rows whose MahnbelegId column
        /// equals the receipt sort before rows that GehoertZu accepts on other grounds, and then
        /// the lowest Id wins; for example, rows 9 (by marker) and 12 (by column) give 12.
        /// </summary>
        private async Task<MahnungModel?> SucheVersandzeileAsync(int mahnbelegId)
        {
            var alle = await GetMahnungenAsync();
            return alle
                .Where(z => MahnRegisterMarke.GehoertZu(z, mahnbelegId))
                .OrderBy(z => z.MahnbelegId == mahnbelegId ? 0 : 1)
                .ThenBy(z => z.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// Text einer PostgREST-Ausnahme; darüber stehen die Merkmale der Unique-Verletzung bzw. der fehlenden Spalte.
        /// </summary>
        private static string Fehlertext(Exception ex) => InventurKampagnenNichtVerfuegbarException.Fehlertext(ex);

        /// <summary>
        /// Meldet dieser Text eine fehlende Versandbezug-Spalte der Mahnungstabelle?
        /// </summary>
        /// <remarks>
        /// PostgREST meldet sie als PGRST204 («could not find the … column … in the schema
        /// cache») oder roh als «42703» («column … does not exist»).
        /// </remarks>
        public static bool IstVersandbezugFehlend(string? text)
        {
            // Detection needs two matches: one of the two column names and one of four error
            // markers. For example, "column versand_kanal does not exist" gives true, while
            // "PGRST204" alone without a column name gives false.
            if (string.IsNullOrWhiteSpace(text))
                return false;
            if (!text.Contains("mahnbeleg_id", StringComparison.OrdinalIgnoreCase)
                && !text.Contains("versand_kanal", StringComparison.OrdinalIgnoreCase))
                return false;
            return text.Contains("PGRST204", StringComparison.Ordinal)
                   || text.Contains("42703", StringComparison.Ordinal)
                   || text.Contains("could not find the", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("does not exist", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Fehlt die Versandtabelle der Mahnbelege?</summary>
        private static bool IstVersandTabelleFehlt(Exception ex) =>
            SupabaseLagerFotoRepository.IstFehlendesObjekt(Fehlertext(ex));

        /// <summary>
        /// Versandmarke je Mahnbeleg — eindeutig je (firma_id, mahnbeleg_id) in einer eigenen Tabelle,
        /// damit zwei Bedienplätze denselben Mahnbeleg nicht gleichzeitig versenden.
        /// </summary>
        public async Task<MahnVersandReservierungErgebnis> ReserviereVersandAsync(
            int mahnbelegId, Guid vorgangId, string? zweck, string? arbeitsplatz, string? bearbeiter,
            Guid? uebernimmVorgang = default)
        {
            // Arguments are validated before the session check, so invalid input fails without any
            // network call.
            MahnVersandReservierungRegeln.PruefeReservierung(mahnbelegId, vorgangId, zweck);
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            // Read once, so the insert and every retry of the takeover record the same user.
            Guid? user = UserIdOderNull;
            try
            {
                try
                {
                    // The first attempt inserts a fresh Reserviert row. If it succeeds, this
                    // caller holds the reservation at once.
                    var angelegt = await _db.Client.From<MahnbelegVersandZeile>()
                        .Insert(MahnbelegVersandZeile.Neu(firmaId, mahnbelegId, vorgangId, "Reserviert", zweck, arbeitsplatz, bearbeiter, user), MitAntwort);
                    // When the insert returns no row and throws no unique violation, the code also
                    // falls through to the read-and-classify loop.
                    var neuAngelegt = angelegt.Models.FirstOrDefault();
                    if (neuAngelegt is not null)
                        return new MahnVersandReservierungErgebnis(MahnVersandReservierungArt.Erhalten, Lies(neuAngelegt));
                }
                catch (Exception ex) when (DbUniqueViolation.IstPostgrest(Fehlertext(ex)))
                {
                    // die Zeile gibt es schon — unten einordnen
                }

                // At most three read-classify-takeover rounds. A competing change between read and
                // update costs one round; after three lost rounds the method gives up with an
                // exception.
                for (var durchlauf = 0; durchlauf < 3; durchlauf++)
                {
                    // A unique violation means a row exists, so a null here is treated as an
                    // inconsistent state and throws.
                    var bestehend = await LiesVersandAsync(firmaId, mahnbelegId)
                                    ?? throw new InvalidOperationException(
                                        "Versandreservierung des Mahnbelegs weder angelegt noch lesbar.");

                    // Any state other than Frei (for example, held by another process) ends the
                    // method with the result that MahnVersandReservierungRegeln builds from the
                    // current row.
                    var lage = MahnVersandReservierungRegeln.Einordnen(bestehend, vorgangId, uebernimmVorgang);
                    if (lage != MahnVersandReservierungRegeln.Lage.Frei)
                        return MahnVersandReservierungRegeln.Ergebnis(lage, bestehend);

                    // Übernehmen nur, solange die gelesene Fassung unverändert steht.
                    var uebernommen = await VersandZeilen(firmaId, mahnbelegId)
                        .Filter("id", Operator.Equals, bestehend.Id.ToString(CultureInfo.InvariantCulture))
                        .Filter("version", Operator.Equals, bestehend.Version.ToString(CultureInfo.InvariantCulture))
                        .Filter("status", Operator.Equals, bestehend.Status)
                        .Set(x => x.VorgangId, vorgangId)
                        .Set(x => x.Status, "Reserviert")
                        .Set(x => x.Zweck, zweck)
                        .Set(x => x.Arbeitsplatz, MahnVersandReservierungRegeln.Kurz(arbeitsplatz))
                        .Set(x => x.BearbeitetVon, MahnVersandReservierungRegeln.Kurz(bearbeiter))
                        .Set(x => x.UserId, user)
                        .Set(x => x.Version, bestehend.Version + 1)
                        .Update(MitAntwort);
                    var neuUebernommen = uebernommen.Models.FirstOrDefault();
                    if (neuUebernommen is not null)
                        return new MahnVersandReservierungErgebnis(MahnVersandReservierungArt.Erhalten, Lies(neuUebernommen));

                    // Die Zeile hat sich zwischen Lesen und Übernehmen geändert — erneut lesen und einordnen.
                }

                throw new InvalidOperationException(
                    "Versandreservierung des Mahnbelegs weder angelegt noch lesbar (gleichzeitige Änderung).");
            }
            catch (Exception ex) when (IstVersandTabelleFehlt(ex))
            {
                return MahnVersandReservierungErgebnis.NichtVerfuegbar;
            }
        }

        /// <summary>
        /// Beendet die Reservierung des Vorgangs: versendet oder wieder freigegeben.
        /// </summary>
        public async Task<bool> BeendeVersandAsync(int mahnbelegId, Guid vorgangId, bool versendet)
        {
            // Only the reservation of this process is ended: the update requires the same
            // vorgang_id and status Reserviert.
            MahnVersandReservierungRegeln.PruefeVorgang(mahnbelegId, vorgangId);
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            // versendet true sets the target status Versendet; false sets Freigegeben.
            var ziel = versendet ? "Versendet" : "Freigegeben";
            var antwort = await VersandZeilen(firmaId, mahnbelegId)
                .Filter("vorgang_id", Operator.Equals, vorgangId.ToString("D"))
                .Filter("status", Operator.Equals, "Reserviert")
                .Set(x => x.Status, ziel)
                .Update(MitAntwort);
            if (antwort.Models.Count > 0)
                return true;

            // Keine Zeile geändert — steht sie schon im gewünschten Zustand?
            var bestehend = await LiesVersandAsync(firmaId, mahnbelegId);
            return bestehend is not null && bestehend.VorgangId == vorgangId && bestehend.Status == ziel;
        }

        /// <summary>
        /// Vermerkt den Mahnbeleg als versendet.
        /// </summary>
        /// <returns>
        /// <c>false</c>, wenn die Versandtabelle fehlt; sonst <c>true</c>.
        /// </returns>
        public async Task<bool> MarkiereVersendetAsync(int mahnbelegId, string? zweck)
        {
            // Unlike the reservation, this marks the receipt as sent without holding a reservation
            // first.
            MahnVersandReservierungRegeln.PruefeVersandzweck(mahnbelegId, zweck);
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            try
            {
                for (var durchlauf = 0; durchlauf < 3; durchlauf++)
                {
                    // A loop of up to three rounds, so that a lost insert race or a stale version
                    // is read again.
                    var bestehend = await LiesVersandAsync(firmaId, mahnbelegId);
                    if (bestehend is null)
                    {
                        try
                        {
                            // With no row present, a new row is created directly as Versendet
                            // under a random process id, because no reservation exists that could
                            // own it.
                            var angelegt = await _db.Client.From<MahnbelegVersandZeile>()
                                .Insert(MahnbelegVersandZeile.Neu(firmaId, mahnbelegId, Guid.NewGuid(), "Versendet", zweck, null, null, UserIdOderNull), MitAntwort);
                            if (angelegt.Models.Count > 0)
                                return true;
                        }
                        catch (Exception ex) when (DbUniqueViolation.IstPostgrest(Fehlertext(ex)))
                        {
                            // parallel angelegt — erneut lesen
                        }
                        // Reached after a unique violation, or when the insert returned no row:
                        // the next round rereads the row.
                        continue;
                    }
                    // A receipt already sent stays untouched, and the call still reports success.
                    if (bestehend.IstVersendet)
                        return true;

                    // Nur die gelesene Fassung ändern.
                    var versendet = await VersandZeilen(firmaId, mahnbelegId)
                        .Filter("id", Operator.Equals, bestehend.Id.ToString(CultureInfo.InvariantCulture))
                        .Filter("version", Operator.Equals, bestehend.Version.ToString(CultureInfo.InvariantCulture))
                        .Set(x => x.Status, "Versendet")
                        .Set(x => x.Zweck, zweck)
                        .Set(x => x.Version, bestehend.Version + 1)
                        .Update(MitAntwort);
                    if (versendet.Models.Count > 0)
                        return true;
                }
                throw new InvalidOperationException(
                    "Versandreservierung des Mahnbelegs ließ sich nicht als versendet vermerken (gleichzeitige Änderung).");
            }
            catch (Exception ex) when (IstVersandTabelleFehlt(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Liest die Versandreservierung eines Mahnbelegs; <c>null</c>, wenn keine besteht oder die Tabelle fehlt.
        /// </summary>
        public async Task<MahnVersandReservierung?> LiesVersandReservierungAsync(int mahnbelegId)
        {
            // Rejects ids of 0 or below before any database access.
            if (mahnbelegId <= 0)
                throw new ArgumentOutOfRangeException(nameof(mahnbelegId));
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            try
            {
                return await LiesVersandAsync(firmaId, mahnbelegId);
            }
            catch (Exception ex) when (IstVersandTabelleFehlt(ex))
            {
                return null;
            }
        }

        // ========================
        // Mahnstufen-Belegung je Rechnung
        // ========================

        /// <param name="rechnungId">Überfällige Rechnung.</param>
        /// <param name="stufe">Mahnstufe.</param>
        /// <param name="mahnbelegId">Beleg, der die Stufe belegen soll.</param>
        /// <param name="bearbeiter">Wer es tut.</param>
        /// <param name="bisherigerHalter">
        /// Erwarteter bisheriger Haltebeleg: wird nur übernommen, wo die Belegung noch unverändert steht.
        /// </param>
        /// <param name="version">Dazu gehörige Versionsnummer der Haltezeile.</param>
        public async Task<MahnStufenBelegungErgebnis> BelegeStufeAsync(
            int rechnungId, int stufe, int mahnbelegId, string? bearbeiter,
            int? bisherigerHalter = null, int? version = null)
        {
            // Validation runs first and decides which combinations of bisherigerHalter and version
            // are allowed.
            MahnStufenBelegungRegeln.PruefeEingaben(rechnungId, stufe, mahnbelegId, bisherigerHalter, version);
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            try
            {
                MahnStufenBelegungZeile? gesetzt = null;
                // Takeover mode needs both an expected holder and a version. If only one of them
                // is given and validation lets it through, the insert branch runs instead.
                if (bisherigerHalter is { } halter && version is { } versionWert)
                {
                    // The update matches only while the expected holder and version are still
                    // stored, so a level reassigned in the meantime stays untouched and the code
                    // falls through to reading it.
                    var uebernommen = await StufenZeilen(firmaId, rechnungId, stufe)
                        .Filter("mahnbeleg_id", Operator.Equals, halter.ToString(CultureInfo.InvariantCulture))
                        .Filter("version", Operator.Equals, versionWert.ToString(CultureInfo.InvariantCulture))
                        .Set(x => x.MahnbelegId, mahnbelegId)
                        .Set(x => x.BearbeitetVon, MahnStufenBelegungRegeln.Kurz(bearbeiter))
                        .Set(x => x.UserId, UserIdOderNull)
                        .Set(x => x.Version, versionWert + 1)
                        .Update(MitAntwort);
                    var neuUebernommen = uebernommen.Models.FirstOrDefault();
                    if (neuUebernommen is not null)
                        gesetzt = Lies(neuUebernommen);
                }
                else
                {
                    try
                    {
                        // A fresh assignment is a plain insert; the unique key on the level lets
                        // only one concurrent insert succeed.
                        var angelegt = await _db.Client.From<MahnStufenBelegungDb>()
                            .Insert(MahnStufenBelegungDb.Neu(firmaId, rechnungId, stufe, mahnbelegId, bearbeiter, UserIdOderNull), MitAntwort);
                        var neuAngelegt = angelegt.Models.FirstOrDefault();
                        if (neuAngelegt is not null)
                            gesetzt = Lies(neuAngelegt);
                    }
                    catch (Exception ex) when (DbUniqueViolation.IstPostgrest(Fehlertext(ex)))
                    {
                        // Stufe wurde nebenbei belegt — unten den bestehenden Beleg lesen
                    }
                }

                if (gesetzt is not null)
                    return new MahnStufenBelegungErgebnis(MahnStufenBelegungArt.Erhalten, gesetzt);

                // Reached when neither the takeover nor the insert produced a row. The row now
                // stored decides the outcome: the caller's own receipt gives Erhalten; any other
                // gives Belegt together with that row, for example held by receipt 17 while 23
                // asked.
                var vorhanden = await StufenZeilen(firmaId, rechnungId, stufe).Limit(1).Get();
                var gelesen = vorhanden.Models.FirstOrDefault()
                              ?? throw new InvalidOperationException(
                                  "Stufenbelegung weder angelegt noch lesbar.");
                var zeile = Lies(gelesen);
                return new MahnStufenBelegungErgebnis(
                    zeile.MahnbelegId == mahnbelegId ? MahnStufenBelegungArt.Erhalten : MahnStufenBelegungArt.Belegt,
                    zeile);
            }
            catch (Exception ex) when (SupabaseLagerFotoRepository.IstFehlendesObjekt(Fehlertext(ex)))
            {
                return MahnStufenBelegungErgebnis.NichtVerfuegbar;
            }
        }

        /// <summary>
        /// Builds a new query each time, filtered to exactly one level of one invoice of the firm;
        /// the ids are formatted with the invariant culture for the Postgrest filter strings.
        /// </summary>
        private Supabase.Postgrest.Interfaces.IPostgrestTable<MahnStufenBelegungDb> StufenZeilen(
            int firmaId, int rechnungId, int stufe) =>
            _db.Client.From<MahnStufenBelegungDb>()
                .Filter("firma_id", Operator.Equals, firmaId.ToString(CultureInfo.InvariantCulture))
                .Filter("rechnung_id", Operator.Equals, rechnungId.ToString(CultureInfo.InvariantCulture))
                .Filter("stufe", Operator.Equals, stufe.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// A null change time becomes default(DateTime), not an exception.
        /// </summary>
        private static MahnStufenBelegungZeile Lies(MahnStufenBelegungDb z) => new(
            z.Id,
            z.RechnungId,
            z.Stufe,
            z.MahnbelegId,
            z.Version,
            z.BearbeitetVon,
            z.GeaendertAm is { } geaendert ? PostgrestZeit.AlsUtc(geaendert) : default);

        /// <summary>
        /// Prüft, welche serverseitigen Schutzmaßnahmen des Mahnwesens angelegt sind.
        /// </summary>
        public async Task<MahnSchutzStatus> PruefeSchutzAsync(CancellationToken ct = default)
        {
            // Set before the try, so the catch below can still hand a firm id to
            // MahnSchutzRueckfall: 0 when the session or firm lookup failed.
            int firmaId = 0;
            try
            {
                // The cancellation token reaches both the session check and the fallback probes.
                await _db.EnsureSessionValidAsync(false, ct);
                firmaId = _db.GetFirmaIdOrThrow();

                MahnSchutzStatus status;
                try
                {
                    // Parameterlos: die Prüffunktion liefert alle Merkmale auf einmal.
                    BaseResponse antwort = await _db.Client.Rpc(SchutzStatusRpc, null);
                    status = LiesSchutzStatus(antwort?.Content);
                }
                catch (Exception ex) when (SupabaseLagerFotoRepository.IstFehlendesObjekt(Fehlertext(ex)))
                {
                    // Die Prüffunktion fehlt — Ersatzprobe.
                    status = await ErsatzprobeAsync(firmaId, ct);
                }

                // The result of the RPC or of the fallback probes passes through
                // MahnSchutzRueckfall, which may adjust it for a firm that reported a marker
                // fallback.
                return MahnSchutzRueckfall.Anwenden(status, firmaId);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                return MahnSchutzRueckfall.Anwenden(MahnSchutzStatus.NichtGeprueft(ex.Message), firmaId);
            }
        }

        /// <summary>
        /// Wertet die Antwort der Prüffunktion aus.
        /// </summary>
        internal static MahnSchutzStatus LiesSchutzStatus(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return MahnSchutzStatus.NichtGeprueft("Prüffunktion ohne Antwort");

            // Invalid JSON throws here; within PruefeSchutzAsync this ends up as a NichtGeprueft
            // status.
            var wurzel = JToken.Parse(json);

            // Einelementiges Feld auspacken.
            if (wurzel is JArray feld && feld.Count == 1)
                wurzel = feld[0];

            // PostgREST kann das skalare jsonb unter dem Funktionsnamen einhüllen: {"…": {…}}.
            if (wurzel is JObject huelle && huelle.Count == 1 && huelle.First is JProperty posten
                && posten.Name == SchutzStatusRpc)
                wurzel = posten.Value;

            // Anything other than an object after unwrapping, such as a number or an array with
            // two elements, counts as an unexpected response.
            if (wurzel is not JObject flaggen)
                return MahnSchutzStatus.NichtGeprueft("Prüffunktion: unerwartete Antwort");

            var fehlend = new List<string>();
            // Only a real JSON boolean true counts; a missing key, null, the string "true" or the
            // number 1 all count as missing.
            bool Ja(string feld)
            {
                var wert = flaggen[feld] as JValue;
                return wert is { Type: JTokenType.Boolean } && (bool)wert;
            }
            void Pruefe(string feld, string teil)
            {
                if (!Ja(feld))
                    fehlend.Add(teil);
            }

            // All eight checks feed the missing list, but only seven feed the three flags:
            // m275_check is listed when absent yet does not affect the first flag. For example,
            // with only m275_spalten and m275_index true, the first flag is true, the other two
            // are false, and six names are listed.
            Pruefe("m275_spalten", "275.spalten");
            Pruefe("m275_index", "275.index");
            Pruefe("m275_check", "275.check");
            Pruefe("m276_tabelle", "276.tabelle");
            Pruefe("m276_eindeutig", "276.eindeutig");
            Pruefe("m276_rls", "276.rls");
            Pruefe("m276_trigger", "276.trigger");
            Pruefe("m270_tabelle", "270.tabelle");
            return MahnSchutzStatus.Aus(
                Ja("m275_spalten") && Ja("m275_index"),
                Ja("m276_tabelle") && Ja("m276_eindeutig") && Ja("m276_rls") && Ja("m276_trigger"),
                Ja("m270_tabelle"),
                fehlend);
        }

        /// <summary>
        /// Ersatzprobe für Datenbanken ohne Prüffunktion.
        /// </summary>
        /// <remarks>
        /// Die Proben lesen höchstens eine Zeile und schreiben nichts.
        /// </remarks>
        private async Task<MahnSchutzStatus> ErsatzprobeAsync(int firmaId, CancellationToken ct)
        {
            // Every probe is limited to the current firm.
            var firma = firmaId.ToString(CultureInfo.InvariantCulture);
            // The check function itself is always listed as missing here, because this path runs
            // only when the RPC is missing.
            var fehlend = new List<string> { "276.funktion" };

            try
            {
                // A successful select shows that both columns exist, but it cannot prove the
                // index, so 275.index is listed. A missing-column error lists 275.spalten instead;
                // any other error propagates to PruefeSchutzAsync.
                await _db.Client.From<MahnungVersandSupabaseModel>()
                    .Select("mahnbeleg_id,versand_kanal")
                    .Filter("firma_id", Operator.Equals, firma)
                    .Limit(1)
                    .Get(ct);
                fehlend.Add("275.index");
            }
            catch (Exception ex) when (IstVersandbezugFehlend(Fehlertext(ex)))
            {
                fehlend.Add("275.spalten");
            }

            try
            {
                // Only existence matters here: a missing table adds 276.tabelle, and an empty
                // result counts as present.
                await _db.Client.From<MahnbelegVersandZeile>()
                    .Select("id")
                    .Filter("firma_id", Operator.Equals, firma)
                    .Limit(1)
                    .Get(ct);
            }
            catch (Exception ex) when (IstVersandTabelleFehlt(ex))
            {
                fehlend.Add("276.tabelle");
            }

            // The third flag is taken from the preparation repository's own readiness check.
            var monatsabschluss = await _db.MahnVorbereitungen.IstBereitAsync(ct);
            if (!monatsabschluss)
                fehlend.Add("270.tabelle");

            // The first two flags are always false on this path, even if every probe succeeded.
            // With everything present, the missing list holds 276.funktion and 275.index.
            return MahnSchutzStatus.Aus(false, false, monatsabschluss, fehlend);
        }

        /// <summary>
        /// Benutzerkennung oder <c>null</c> statt einer leeren Kennung.
        /// </summary>
        private Guid? UserIdOderNull =>
            _db.CurrentBenutzerFirma?.User_Id is { } g && g != Guid.Empty ? g : null;

        /// <summary>
        /// Base query for one receipt's dispatch row within the firm; callers add Limit and Get, or
        /// further filters with Set and Update.
        /// </summary>
        private Supabase.Postgrest.Interfaces.IPostgrestTable<MahnbelegVersandZeile> VersandZeilen(
            int firmaId, int mahnbelegId) =>
            _db.Client.From<MahnbelegVersandZeile>()
                .Filter("firma_id", Operator.Equals, firmaId.ToString(CultureInfo.InvariantCulture))
                .Filter("mahnbeleg_id", Operator.Equals, mahnbelegId.ToString(CultureInfo.InvariantCulture));

        private async Task<MahnVersandReservierung?> LiesVersandAsync(int firmaId, int mahnbelegId)
        {
            // Reads at most one row; null when the receipt has none yet.
            var vorhanden = await VersandZeilen(firmaId, mahnbelegId)
                .Limit(1)
                .Get();
            var gelesen = vorhanden.Models.FirstOrDefault();
            return gelesen is null ? null : Lies(gelesen);
        }

        private static MahnVersandReservierung Lies(MahnbelegVersandZeile z)
        {
            // Null timestamps become default(DateTime), and null status and purpose become empty
            // strings, so consumers never get nulls in those fields.
            static DateTime AlsUtcOderLeer(DateTime? wert) => wert is { } w ? PostgrestZeit.AlsUtc(w) : default;
            return new MahnVersandReservierung(
                z.Id,
                z.MahnbelegId,
                z.VorgangId,
                z.Status ?? string.Empty,
                z.Zweck ?? string.Empty,
                z.Arbeitsplatz,
                z.BearbeitetVon,
                z.UserId,
                AlsUtcOderLeer(z.ReserviertAm),
                AlsUtcOderLeer(z.GeaendertAm),
                z.Version);
        }

        // ========================
        // Status
        // ========================

        public async Task SetzeStatusAsync(int id, MahnStatus status)
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            // Stores the enum member name as text; the update is limited to the firm, and an
            // unknown id changes nothing.
            await _db.Client.From<MahnungVersandSupabaseModel>()
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Set(x => x.Status, status.ToString())
                .Update();
        }

        /// <summary>
        /// Hebt den Mahnstopp einer Mahnung auf, indem ihre Notiz ersetzt wird.
        /// </summary>
        public async Task<bool> HebeMahnstoppAufAsync(int id, string neueNotiz)
        {
            // The note is validated before the session check.
            MahnstoppAufhebung.PruefeNotiz(neueNotiz);
            await _db.EnsureSessionValidAsync();

            var firmaId = FirmaId;

            // Nur Mahnungen im passenden Status mit Mahnstopp-Notiz.
            var antwort = await _db.Client.From<MahnungVersandSupabaseModel>()
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Filter("status", Operator.Equals, MahnStatus.Offen.ToString())
                .Filter("notiz", Operator.ILike, "%mahnstopp%")
                .Set(x => x.Notiz, neueNotiz)
                .Update();

            return antwort.Models.Count > 0;
        }

        /// <summary>
        /// Setzt die Zahlungsfrist der Mahnung, sofern sie bekannt ist.
        /// </summary>
        private async Task SetzeZahlungsfristAsync(MahnungModel? m)
        {
            // Unsaved models (Id 0 or below) and models without a known deadline are skipped, so
            // the extra update runs only for stored notices.
            if (m is null || m.Id <= 0)
                return;
            if (MahnFrist.Bekannt(m) is not { } frist)
                return;

            try
            {
                await _db.Client.From<MahnungVersandSupabaseModel>()
                    .Where(x => x.Id == m.Id && x.FirmaId == FirmaId)
                    .Set(x => x.Zahlungsfrist, PostgrestKalendertag.Senden(frist))
                    .Update();
            }
            catch (Exception)
            {
                // Bewusst leise: die Mahnung selbst ist gespeichert.
            }
        }

        public async Task DeleteMahnungAsync(int id)
        {
            await _db.EnsureSessionValidAsync();

            var firmaId = FirmaId;

            // Limited to the firm; an id that does not exist, or belongs to another firm, deletes
            // nothing.
            await _db.Client.From<MahnungVersandSupabaseModel>()
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Delete();
        }

        public async Task<List<int>> GetBelegeWithMahnungenAsync()
        {
            await _db.EnsureSessionValidAsync();

            var firmaId = FirmaId;

            // Seitenweise lesen, damit keine Mahnung jenseits der ersten 1000 verloren geht.
            var gelesen = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
            {
                // Same keyset paging as GetMahnungenAsync, but only rows whose status is the
                // literal text "Offen".
                var antwort = await _db.Client.From<MahnungVersandSupabaseModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("status", Operator.Equals, "Offen")
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(0, Seite - 1)
                    .Get();
                return antwort.Models;
            }, m => m.Id);

            // Duplicate receipt ids collapse; Distinct keeps the order of first occurrence, which
            // is ascending notice Id.
            return gelesen.Select(m => m.BelegId).Distinct().ToList();
        }

        /// <summary>
        /// Row of the level assignment table: one receipt per firm, invoice and level, protected by
        /// an optimistic version counter.
        /// </summary>
        [Table("mahn_stufen_belegung")]
        private sealed class MahnStufenBelegungDb : BaseModel
        {
            /// <summary>
            /// With shouldInsert false the id is left out of inserts, so the database assigns it.
            /// </summary>
            [PrimaryKey("id", false)]
            public long Id { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            [Column("rechnung_id")]
            public int RechnungId { get; set; }

            [Column("stufe")]
            public int Stufe { get; set; }

            [Column("mahnbeleg_id")]
            public int MahnbelegId { get; set; }

            [Column("bearbeitet_von")]
            public string? BearbeitetVon { get; set; }

            [Column("user_id")]
            public Guid? UserId { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("angelegt_am")]
            public DateTime? AngelegtAm { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("geaendert_am")]
            public DateTime? GeaendertAm { get; set; }

            [Column("version")]
            public int Version { get; set; }

            /// <summary>
            /// Every new assignment starts at version 1 with identical creation and change times in
            /// UTC; the editor name is shortened by MahnStufenBelegungRegeln.Kurz.
            /// </summary>
            public static MahnStufenBelegungDb Neu(int firmaId, int rechnungId, int stufe, int mahnbelegId, string? bearbeiter, Guid? user)
            {
                var jetzt = DateTime.UtcNow;
                return new MahnStufenBelegungDb
                {
                    FirmaId = firmaId,
                    RechnungId = rechnungId,
                    Stufe = stufe,
                    MahnbelegId = mahnbelegId,
                    BearbeitetVon = MahnStufenBelegungRegeln.Kurz(bearbeiter),
                    UserId = user,
                    AngelegtAm = jetzt,
                    GeaendertAm = jetzt,
                    Version = 1
                };
            }
        }

        /// <summary>
        /// Row of the dispatch reservation table; the status text moves between Reserviert,
        /// Versendet and Freigegeben through the methods above.
        /// </summary>
        [Table("mahnbeleg_versand")]
        private sealed class MahnbelegVersandZeile : BaseModel
        {
            [PrimaryKey("id", false)]
            public long Id { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            [Column("mahnbeleg_id")]
            public int MahnbelegId { get; set; }

            [Column("vorgang_id")]
            public Guid VorgangId { get; set; }

            [Column("status")]
            public string? Status { get; set; }

            [Column("zweck")]
            public string? Zweck { get; set; }

            [Column("arbeitsplatz")]
            public string? Arbeitsplatz { get; set; }

            [Column("bearbeitet_von")]
            public string? BearbeitetVon { get; set; }

            [Column("user_id")]
            public Guid? UserId { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("reserviert_am")]
            public DateTime? ReserviertAm { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("geaendert_am")]
            public DateTime? GeaendertAm { get; set; }

            /// <summary>
            /// Workplace and editor are shortened by MahnVersandReservierungRegeln.Kurz; new rows
            /// start at version 1 with both timestamps set to the same UTC instant.
            /// </summary>
            public static MahnbelegVersandZeile Neu(int firmaId, int mahnbelegId, Guid vorgangId, string status, string? zweck, string? arbeitsplatz, string? bearbeiter, Guid? user)
            {
                var jetzt = DateTime.UtcNow;
                return new MahnbelegVersandZeile
                {
                    FirmaId = firmaId,
                    MahnbelegId = mahnbelegId,
                    VorgangId = vorgangId,
                    Status = status,
                    Zweck = zweck,
                    Arbeitsplatz = MahnVersandReservierungRegeln.Kurz(arbeitsplatz),
                    BearbeitetVon = MahnVersandReservierungRegeln.Kurz(bearbeiter),
                    UserId = user,
                    ReserviertAm = jetzt,
                    GeaendertAm = jetzt,
                    Version = 1
                };
            }

            /// <summary>
            /// Each takeover or dispatch update raises this counter by one; the version filters in
            /// the updates above depend on it.
            /// </summary>
            [Column("version")]
            public int Version { get; set; }
        }
    }
}
