/*
 * Keeps the sessions, cases, document extracts and notes of the receivables analysis in four
 * PostgREST tables, using the Supabase client held in _db. Each public method that reaches the
 * database first calls EnsureSessionValidAsync and GetFirmaIdOrThrow. It then filters every read
 * and stamps every insert with that firm id. Updates are optimistic: they match the expected
 * version and raise it by one, and an empty result is answered with the current row as a conflict.
 * When IstMigrationFehlt matches an exception, methods return neutral values instead of throwing.
 * The private row classes map columns, and the Lies overloads turn rows into shared models with
 * local times.
 */
using Newtonsoft.Json;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Forderungsanalyse;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Datenhaltung der Forderungsanalyse. Mandant und Autor bestimmt der Zugriffsweg.
    /// </summary>
    public sealed class SupabaseForderungsanalyseRepository : IForderungsanalyseRepository
    {
        /// <summary>Obergrenze je Abruf; die Mengen sind nach oben hin offen, der Abruf ist es nicht.</summary>
        private const int Seite = 1000;

        /// <summary>
        /// Obergrenze je Abfrage nach einer <c>in.</c>-Liste mit IDs; der Aufrufer kann eine beliebig
        /// lange Menge geben, die Abfrage darf nicht beliebig lang werden.
        /// </summary>
        private const int IdsJeAbfrage = 100;

        /// <summary>
        /// Supplies the session check, the current firm id, the current user and the PostgREST
        /// client; every query in this class goes through it.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public SupabaseForderungsanalyseRepository(DatabaseSupabase db)
        {
            // A null database is rejected here, so no method can later fail on a null _db.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Decides whether an exception counts as missing schema by passing the text from
        /// InventurKampagnenNichtVerfuegbarException.Fehlertext to
        /// SupabaseLagerFotoRepository.IstFehlendesObjekt. Every public method uses it as a catch
        /// filter, so only matching failures turn into neutral results and all others still
        /// propagate.
        /// </summary>
        internal static bool IstMigrationFehlt(Exception ex)
        {
            return SupabaseLagerFotoRepository.IstFehlendesObjekt(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));
        }

        /// <summary>
        /// Recognises a unique-key violation from the same extracted error text through
        /// DbUniqueViolation.IstPostgrest. The insert paths use it to fall back to reading or
        /// skipping instead of failing.
        /// </summary>
        private static bool IstDublette(Exception ex)
        {
            return DbUniqueViolation.IstPostgrest(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));
        }

        /// <inheritdoc />
        public async Task<bool> IstBereitAsync(CancellationToken ct = default)
        {
            // Probes each of the four tables with a one-row, id-only query for the current firm.
            // The answers are discarded; only the absence of an exception matters. A failure that
            // IstMigrationFehlt matches yields false, and any other exception is thrown to the
            // caller.
            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                await _db.Client.From<SitzungZeile>().Select("id").Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
                await _db.Client.From<FallZeile>().Select("id").Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
                await _db.Client.From<ExtraktZeile>().Select("id").Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
                await _db.Client.From<VermerkZeile>().Select("id").Where(x => x.FirmaId == firmaId).Limit(1).Get(ct);
                // Reached only after all four probes have returned, in the order sessions, cases,
                // extracts, notes.
                return true;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return false;
            }
        }

        #region Sitzung

        /// <inheritdoc />
        public async Task<ForderungsSchreibergebnis<ForderungsSitzung>> LegeSitzungAnAsync(
            ForderungsSitzung neu, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(neu);
            if (neu.Schluessel == Guid.Empty)
            {
                // Der Schlüssel gehört dem Aufrufer. Ohne ihn ist ein erneutes Anlegen nach einem
                // ungewissen Ausgang nicht wiederholbar.
                throw new ArgumentException(
                    "Eine Sitzung braucht einen Schlüssel vom Aufrufer (sonst ist das Anlegen nicht wiederholbar).",
                    nameof(neu));
            }

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();
                // Wer prefers the display name of the signed-in user over neu.AngelegtVon. The
                // result is cut to 200 characters and reused for GeaendertVon below, so a new row
                // names the same person as creator and last editor.
                var angelegtVon = Kurz(Wer(neu.AngelegtVon), 200);
                // One timestamp for AngelegtAm and GeaendertAm keeps the two equal on a fresh row.
                var jetzt = DateTime.UtcNow;

                // Titel falls back to an empty string and AuswahlJson to "{}" when blank.
                // DatenStand and LeaseBis go through AlsUtc, and Stichtag goes through
                // PostgrestZeit.AlsDatum. Version starts at 1, which is the value the first
                // SchreibeSitzungAsync call must pass as erwarteteVersion. UserId stays null when
                // there is no CurrentBenutzerFirma.
                var zeile = new SitzungZeile
                {
                    FirmaId = firmaId,
                    Schluessel = neu.Schluessel,
                    Titel = Kurz(neu.Titel, 200) ?? string.Empty,
                    Auswahlart = neu.Auswahlart,
                    AuswahlJson = string.IsNullOrWhiteSpace(neu.AuswahlJson) ? "{}" : neu.AuswahlJson,
                    Stichtag = PostgrestZeit.AlsDatum(neu.Stichtag),
                    Status = neu.Status,
                    Erwartet = neu.Erwartet,
                    OcrErlaubt = neu.OcrErlaubt,
                    ZusammenfassungJson = neu.ZusammenfassungJson,
                    DatenStand = AlsUtc(neu.DatenStand),
                    LeaseBis = AlsUtc(neu.LeaseBis),
                    LeaseVon = Kurz(neu.LeaseVon, 200),
                    AngelegtVon = angelegtVon,
                    UserId = _db.CurrentBenutzerFirma?.User_Id,
                    AngelegtAm = jetzt,
                    GeaendertAm = jetzt,
                    GeaendertVon = angelegtVon,
                    Version = 1,
                };

                try
                {
                    // The returned model is mapped instead of zeile because only it carries the Id
                    // the database assigned. An empty answer is treated as an error rather than
                    // guessed.
                    var antwort = await _db.Client.From<SitzungZeile>().Insert(zeile, cancellationToken: ct);
                    var neuZeile = antwort.Models.FirstOrDefault()
                                   ?? throw new InvalidOperationException(
                                       "Die Sitzung wurde angelegt, aber die Antwort enthielt keine Zeile.");
                    return Geschrieben(Lies(neuZeile));
                }
                catch (Exception ex) when (IstDublette(ex))
                {
                    // A unique violation is read as an earlier attempt with the same Schluessel
                    // having succeeded. The existing session is looked up by that key and reported
                    // as Geschrieben, so a repeated call returns the same session instead of a
                    // second one. The stored values win, and fields of neu that differ are not
                    // applied. If nothing is found under the key, the original exception is
                    // wrapped and thrown.
                    var vorhanden = await LiesSitzungNachSchluesselAsync(firmaId, neu.Schluessel, ct);
                    return Geschrieben(vorhanden
                                       ?? throw new InvalidOperationException(
                                           "Die Sitzung gibt es schon, sie ist aber nicht lesbar.", ex));
                }
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // Missing tables give NichtVerfuegbar with no session instead of an exception.
                return NichtVerfuegbar<ForderungsSitzung>();
            }
        }

        /// <inheritdoc />
        public async Task<ForderungsSitzung?> SitzungAsync(long id, CancellationToken ct = default)
        {
            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                // The lookup is scoped to the firm, so an id that belongs to another firm yields
                // null, just like a missing one.
                return await LiesSitzungAsync(firmaId, id, ct);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<ForderungsSitzung>> SitzungenAsync(int hoechstens,
            CancellationToken ct = default)
        {
            // Zero or a negative limit returns an empty list before any session check or database
            // call.
            if (hoechstens <= 0)
            {
                return Array.Empty<ForderungsSitzung>();
            }

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();
                var alle = new List<ForderungsSitzung>();
                // vorId holds the smallest Id seen so far, and each following page asks only for
                // smaller Ids. Pages are therefore chained by key rather than by offset, so rows
                // inserted in the meantime cannot shift the window.
                long? vorId = null;

                // Trace for hoechstens = 2500: the pages ask for 1000, 1000 and 500 rows, and the
                // loop stops at 2500. A page shorter than requested does not end the loop; the
                // next request then comes back empty and the break ends it.
                while (alle.Count < hoechstens)
                {
                    // Eine Seite holt bis zu 1.000 Zeilen; den Abruf aber nennt der Aufrufer.
                    var anzahl = Math.Min(Seite, hoechstens - alle.Count);
                    var abfrage = _db.Client.From<SitzungZeile>().Where(x => x.FirmaId == firmaId);
                    if (vorId is { } grenze)
                    {
                        abfrage = abfrage.Where(x => x.Id < grenze);
                    }

                    // Newest first: sorting by Id descending and taking Range(0, anzahl - 1)
                    // returns at most anzahl rows with the highest remaining Ids.
                    var seite = await abfrage.Order(x => x.Id, Ordering.Descending, NullPosition.First)
                                             .Range(0, anzahl - 1).Get(ct);
                    if (seite.Models.Count == 0)
                    {
                        break;
                    }

                    // Guards the key chain. A row at or above the previous boundary, or more rows
                    // than requested, would mean duplicates or a loop that never ends, so the
                    // whole load is abandoned instead of returning a partial list. On the first
                    // page vorId is null and only the count is checked.
                    if (seite.Models.Any(z => vorId is { } g && z.Id >= g) || seite.Models.Count > anzahl)
                    {
                        throw new InvalidOperationException(
                            "Die Sitzungen konnten nicht vollständig geladen werden (ungültige Datenseite).");
                    }

                    alle.AddRange(seite.Models.Select(Lies));
                    // The minimum, not the last element, becomes the next boundary, so the result
                    // does not depend on the order in which the client hands back the models.
                    vorId = seite.Models.Min(z => z.Id);
                }

                return alle;
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return Array.Empty<ForderungsSitzung>();
            }
        }

        /// <inheritdoc />
        public async Task<ForderungsSchreibergebnis<ForderungsSitzung>> SchreibeSitzungAsync(
            ForderungsSitzung neu, int erwarteteVersion, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(neu);

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();
                var id = neu.Id;
                var version = erwarteteVersion;

                // Optimistic write: the update only matches when Id, firm and Version all agree,
                // and it sets Version to version + 1. Example: erwarteteVersion 3 on a row at
                // version 3 writes it and leaves version 4; a second writer that also passes 3
                // then matches nothing. Only the columns listed here change, so Schluessel,
                // Auswahlart, AuswahlJson, Stichtag, OcrErlaubt and AngelegtVon keep their stored
                // values.
                var geschrieben = await _db.Client.From<SitzungZeile>()
                    .Where(x => x.Id == id)
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Version == version)
                    .Set(x => x.Titel, Kurz(neu.Titel, 200) ?? string.Empty)
                    .Set(x => x.Status, neu.Status)
                    .Set(x => x.Erwartet, neu.Erwartet)
                    .Set(x => x.ZusammenfassungJson, neu.ZusammenfassungJson)
                    .Set(x => x.DatenStand, AlsUtc(neu.DatenStand))
                    .Set(x => x.LeaseBis, AlsUtc(neu.LeaseBis))
                    .Set(x => x.LeaseVon, Kurz(neu.LeaseVon, 200))
                    .Set(x => x.GeaendertVon, Kurz(Wer(neu.GeaendertVon), 200))
                    .Set(x => x.GeaendertAm, DateTime.UtcNow)
                    .Set(x => x.Version, version + 1)
                    .Update(cancellationToken: ct);

                // A returned row means this call won. Its state, including the new version, is
                // what the caller must use next.
                var zeile = geschrieben.Models.FirstOrDefault();
                if (zeile != null)
                {
                    return Geschrieben(Lies(zeile));
                }

                // No row matched: either the version has moved on, or the session does not exist
                // in this firm. The current state is reread so the caller can merge and retry with
                // its Version; it is null when the row is not found.
                var vorhanden = await LiesSitzungAsync(firmaId, id, ct);
                return new ForderungsSchreibergebnis<ForderungsSitzung>(
                    ForderungsSchreibart.Konflikt, vorhanden);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return NichtVerfuegbar<ForderungsSitzung>();
            }
        }

        #endregion

        #region Fälle

        /// <inheritdoc />
        public async Task<IReadOnlyList<ForderungsFall>> FaelleAsync(long sitzungId,
            CancellationToken ct = default)
        {
            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                // All pages are loaded before mapping, so the list holds every case of the session
                // in ascending Id order.
                var zeilen = await LadeFaelleAsync(firmaId, sitzungId, ct);
                return zeilen.Select(Lies).ToList();
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return Array.Empty<ForderungsFall>();
            }
        }

        /// <inheritdoc />
        public async Task<int> LegeFaelleAnAsync(long sitzungId,
            IReadOnlyList<ForderungsFall> neue, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(neue);
            // An empty list returns 0 without touching the database or checking that the session
            // exists.
            if (neue.Count == 0)
            {
                return 0;
            }

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                // Cases for a session that is unknown in the current firm are refused with an
                // exception before anything is written.
                if (await LiesSitzungAsync(firmaId, sitzungId, ct) is null)
                {
                    throw new InvalidOperationException($"Die Sitzung {sitzungId} gibt es in dieser Firma nicht.");
                }

                // Invoice ids already stored in the session seed the set, and Add returns false
                // for repeats. Both stored invoices and repeats inside neue are therefore skipped,
                // and the first occurrence in neue wins. Example: stored {5} and incoming invoice
                // ids 5, 7, 7, 9 produce rows for 7 and 9, and the method returns 2.
                var vorhanden = (await LadeFaelleAsync(firmaId, sitzungId, ct))
                               .Select(z => z.RechnungId).ToHashSet();
                var jetzt = DateTime.UtcNow;
                var fehlend = new List<FallZeile>();
                foreach (var fall in neue)
                {
                    // A null entry throws before any insert, so no case of this call is written.
                    ArgumentNullException.ThrowIfNull(fall);
                    if (vorhanden.Add(fall.RechnungId))
                    {
                        fehlend.Add(NeueFallZeile(firmaId, sitzungId, fall, jetzt));
                    }
                }

                // Everything was already present, so 0 is reported without an insert.
                if (fehlend.Count == 0)
                {
                    return 0;
                }

                try
                {
                    // Returns the number of rows in the insert's answer, which is the count of new
                    // cases.
                    var antwort = await _db.Client.From<FallZeile>().Insert(fehlend, cancellationToken: ct);
                    return antwort.Models.Count;
                }
                catch (Exception ex) when (IstDublette(ex))
                {
                    // Ein nebenläufiger Lauf hat denselben Fall zwischen Mengenlesen und Einfügen
                    // angelegt. Je Zeile einzeln weiter: die übrigen Fälle dieser Probe dürfen den
                    // einen Doppelgänger nicht mitreißen.
                    var angelegt = 0;
                    foreach (var zeile in fehlend)
                    {
                        try
                        {
                            // Each remaining row is inserted on its own. A duplicate is skipped
                            // and counted as zero. Any other error ends the loop and propagates,
                            // while the rows inserted before it stay stored.
                            var antwort = await _db.Client.From<FallZeile>().Insert(zeile, cancellationToken: ct);
                            angelegt += antwort.Models.Count;
                        }
                        catch (Exception einzelEx) when (IstDublette(einzelEx))
                        {
                        }
                    }

                    // The sum counts only rows this call created; cases inserted by the concurrent
                    // run are not included.
                    return angelegt;
                }
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return 0;
            }
        }

        /// <inheritdoc />
        public async Task<ForderungsSchreibergebnis<ForderungsFall>> SchreibeFallAsync(
            ForderungsFall neu, int erwarteteVersion, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(neu);

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();
                var id = neu.Id;
                var version = erwarteteVersion;

                // Same version check as for sessions. SitzungId, RechnungId and AngelegtAm are not
                // part of the update, so a case cannot move to another session or invoice here.
                // Texts are cut as on insert (RechnungNr to 50, KundeName to 300), and Waehrung
                // falls back to EUR.
                var geschrieben = await _db.Client.From<FallZeile>()
                    .Where(x => x.Id == id)
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Version == version)
                    .Set(x => x.RechnungNr, Kurz(neu.RechnungNr, 50) ?? string.Empty)
                    .Set(x => x.KundeId, neu.KundeId)
                    .Set(x => x.KundeName, Kurz(neu.KundeName, 300))
                    .Set(x => x.Waehrung, Waehrung(neu.Waehrung))
                    .Set(x => x.Bearbeitungsstand, neu.Bearbeitungsstand)
                    .Set(x => x.Grund, neu.Grund)
                    .Set(x => x.Offen, neu.Offen)
                    .Set(x => x.OffenListe, neu.OffenLautListe)
                    .Set(x => x.Faellig, PostgrestZeit.AlsDatum(neu.Faellig))
                    .Set(x => x.TageUeberfaellig, neu.TageUeberfaellig)
                    .Set(x => x.Einteilung, neu.Einteilung)
                    .Set(x => x.NaechsteAktion, neu.NaechsteAktion)
                    .Set(x => x.Stufe, neu.Stufe)
                    .Set(x => x.Fallgruppe, neu.Fallgruppe)
                    .Set(x => x.Prioritaet, neu.Prioritaet)
                    .Set(x => x.Quellenstand, neu.Quellenstand)
                    .Set(x => x.Veraltet, neu.Veraltet)
                    .Set(x => x.EingabenHash, neu.EingabenHash)
                    .Set(x => x.AusgewertetAm, AlsUtc(neu.AusgewertetAm))
                    .Set(x => x.BelegGeprueftAm, AlsUtc(neu.BelegGeprueftAm))
                    .Set(x => x.DatenJson, neu.DatenJson)
                    .Set(x => x.GeaendertAm, DateTime.UtcNow)
                    .Set(x => x.Version, version + 1)
                    .Update(cancellationToken: ct);

                var zeile = geschrieben.Models.FirstOrDefault();
                if (zeile != null)
                {
                    return Geschrieben(Lies(zeile));
                }

                // On a conflict the current case is reread within the firm and returned with
                // Konflikt; null means it does not exist for this firm.
                var vorhanden = await LiesFallAsync(firmaId, id, ct);
                return new ForderungsSchreibergebnis<ForderungsFall>(ForderungsSchreibart.Konflikt, vorhanden);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return NichtVerfuegbar<ForderungsFall>();
            }
        }

        /// <summary>
        /// Lädt alle Fälle einer Sitzung seitenweise nach aufsteigender Id.
        /// </summary>
        private Task<List<FallZeile>> LadeFaelleAsync(int firmaId, long sitzungId, CancellationToken ct)
        {
            // The page delegate receives the last Id seen and fetches up to 1000 rows of this firm
            // and session with a larger Id, in ascending order; Range(0, 999) is inclusive. z =>
            // z.Id names the key that is carried to the next call, and the last argument is the
            // error text handed to ExportSeitenLader.
            return ExportSeitenLader.LadeAlleNachLongIdAsync(
                async letzteId => (await _db.Client.From<FallZeile>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.SitzungId == sitzungId)
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending, NullPosition.First)
                    .Range(0, 999)
                    .Get(ct)).Models,
                z => z.Id,
                "Die Fälle der Forderungsanalyse konnten nicht vollständig geladen werden (ungültige Datenseite)."
            );
        }

        #endregion

        #region Extrakte

        /// <inheritdoc />
        public async Task<ForderungsExtrakt?> ExtraktAsync(string sha256, int extraktorVersion,
            CancellationToken ct = default)
        {
            // A blank hash returns null without a session check or a query.
            if (string.IsNullOrWhiteSpace(sha256))
            {
                return null;
            }

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();
                // Kennung trims and lowercases the hash, as SpeichereExtraktAsync does when
                // storing it. A hash passed in upper case with surrounding spaces therefore finds
                // the row stored in lower case.
                var kennung = Kennung(sha256);

                // The lookup key is firm, hash and extractor version together, so an extract
                // stored under another extractor version counts as absent.
                var antwort = await _db.Client.From<ExtraktZeile>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Sha256 == kennung)
                    .Where(x => x.ExtraktorVersion == extraktorVersion)
                    .Limit(1)
                    .Get(ct);

                var zeile = antwort.Models.FirstOrDefault();
                return zeile is null ? null : Lies(zeile);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return null;
            }
        }

        /// <inheritdoc />
        public async Task SpeichereExtraktAsync(ForderungsExtrakt eintrag, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(eintrag);

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                // Text is cut to 60000 characters, and the other fields are stored as given.
                // ErzeugtAm is the current UTC time.
                var zeile = new ExtraktZeile
                {
                    FirmaId = firmaId,
                    Sha256 = Kennung(eintrag.Sha256),
                    ExtraktorVersion = eintrag.ExtraktorVersion,
                    Seiten = eintrag.Seiten,
                    GeleseneSeiten = eintrag.GeleseneSeiten,
                    Textschicht = eintrag.Textschicht,
                    Ocr = eintrag.Ocr,
                    FelderJson = eintrag.FelderJson,
                    Text = Kurz(eintrag.Text, 60000),
                    ErzeugtAm = DateTime.UtcNow,
                };

                // The answer is not read, so the caller learns nothing about the stored row. If
                // the unique check rejects the row, the catch below swallows the error and the
                // previously stored extract stays as it is, even when this one has different
                // content.
                await _db.Client.From<ExtraktZeile>().Insert(zeile, cancellationToken: ct);
            }
            catch (Exception ex) when (IstDublette(ex))
            {
                // Ein nebenläufiger Lauf hat den Auszug derselben Datei und Version schon abgelegt.
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                // Ohne Tabelle bleibt der Auszug ungespeichert.
            }
        }

        #endregion

        #region Vermerke

        /// <inheritdoc />
        public async Task<IReadOnlyList<ForderungVermerk>> VermerkeAsync(
            IReadOnlyCollection<int>? rechnungIds, IReadOnlyCollection<int>? kundeIds,
            CancellationToken ct = default)
        {
            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                // Both filters null means no restriction, so every note of the firm is loaded.
                // Empty collections behave differently: they run no query and yield an empty list.
                if (rechnungIds is null && kundeIds is null)
                {
                    var gesamt = await LadeVermerkeAsync(firmaId, null, null, ct);
                    return gesamt.Select(Lies).ToList();
                }

                // Derselbe Vermerk kann zur Rechnung und zum Kunden passen; je Id einmal.
                var gefunden = new Dictionary<long, VermerkZeile>();
                (string Spalte, IReadOnlyCollection<int>? Ids)[] durchsuchen =
                {
                    ("rechnung_id", rechnungIds),
                    ("kunde_id", kundeIds),
                };
                // Each non-null collection is searched in its own column; a null collection adds
                // no condition and no query.
                foreach (var (spalte, ids) in durchsuchen)
                {
                    if (ids is null)
                    {
                        continue;
                    }

                    // Distinct removes repeated ids, and Chunk cuts the rest into groups of
                    // IdsJeAbfrage. Example: 250 distinct invoice ids give three in-queries of
                    // 100, 100 and 50 ids, each loaded page by page.
                    foreach (var teil in ids.Distinct().Chunk(IdsJeAbfrage))
                    {
                        foreach (var zeile in await LadeVermerkeAsync(firmaId, spalte, teil, ct))
                        {
                            // Keying by Id keeps one copy of a note that was found through both
                            // its invoice and its customer.
                            gefunden[zeile.Id] = zeile;
                        }
                    }
                }

                // Dictionary order is not defined, so the result is sorted by Id to match the
                // ascending order of the unfiltered load.
                return gefunden.Values.OrderBy(z => z.Id).Select(Lies).ToList();
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return Array.Empty<ForderungVermerk>();
            }
        }

        /// <inheritdoc />
        public async Task<ForderungsSchreibergebnis<ForderungVermerk>> SchlageVermerkVorAsync(
            ForderungVermerk neu, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(neu);

            // The status is set on the object Kopie returns, not on neu.
            var vorschlag = neu.Kopie();
            vorschlag.Status = "vorschlag";

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();

                // Looks for an existing note with the same Art, invoice, customer, subtype and
                // source. A missing value is matched with IS NULL, because an equality test
                // against null matches no row in SQL. This way a note without an invoice only
                // matches notes without an invoice.
                IPostgrestTable<VermerkZeile> abfrage = _db.Client.From<VermerkZeile>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("art", Operator.Equals, vorschlag.Art);

                abfrage = vorschlag.RechnungId is { } rechnung
                    ? abfrage.Filter("rechnung_id", Operator.Equals, rechnung)
                    : abfrage.Filter("rechnung_id", Operator.Is, "null");

                abfrage = vorschlag.KundeId is { } kunde
                    ? abfrage.Filter("kunde_id", Operator.Equals, kunde)
                    : abfrage.Filter("kunde_id", Operator.Is, "null");

                abfrage = vorschlag.Unterart is { } unterart
                    ? abfrage.Filter("unterart", Operator.Equals, unterart)
                    : abfrage.Filter("unterart", Operator.Is, "null");

                abfrage = vorschlag.QuelleArt is { } quelleArt
                    ? abfrage.Filter("quelle_art", Operator.Equals, quelleArt)
                    : abfrage.Filter("quelle_art", Operator.Is, "null");

                abfrage = vorschlag.QuelleId is { } quelleId
                    ? abfrage.Filter("quelle_id", Operator.Equals, quelleId)
                    : abfrage.Filter("quelle_id", Operator.Is, "null");

                // Ascending Id with Limit(1) picks the oldest match when several exist.
                var antwort = await abfrage
                    .Order(z => z.Id, Ordering.Ascending, NullPosition.First)
                    .Limit(1)
                    .Get(ct);

                var vorhanden = antwort.Models.FirstOrDefault();
                // An existing match is returned as Geschrieben, unchanged and whatever its status;
                // nothing is updated. The proposal is inserted only when no match exists.
                if (vorhanden != null)
                {
                    return Geschrieben(Lies(vorhanden));
                }

                return Geschrieben(await FuegeVermerkEinAsync(firmaId, vorschlag, ct));
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return NichtVerfuegbar<ForderungVermerk>();
            }
        }

        /// <inheritdoc />
        public async Task<ForderungsSchreibergebnis<ForderungVermerk>> LegeVermerkAnAsync(
            ForderungVermerk neu, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(neu);

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();
                // Unlike SchlageVermerkVorAsync, this does not search for an equal note, so each
                // call inserts a new row with the status that neu carries.
                return Geschrieben(await FuegeVermerkEinAsync(firmaId, neu, ct));
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return NichtVerfuegbar<ForderungVermerk>();
            }
        }

        /// <inheritdoc />
        public async Task<ForderungsSchreibergebnis<ForderungVermerk>> SchreibeVermerkAsync(
            ForderungVermerk neu, int erwarteteVersion, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(neu);

            try
            {
                await _db.EnsureSessionValidAsync(ct: ct);
                var firmaId = _db.GetFirmaIdOrThrow();
                var id = neu.Id;
                var version = erwarteteVersion;

                // Same version check as the other write methods. Only status, amount, date, the
                // responsible user and name, the text and the change fields are written. Invoice,
                // customer, Art, the source fields and SitzungId stay as stored. Text is cut to
                // Seite, that is 1000 characters, as on insert.
                var geschrieben = await _db.Client.From<VermerkZeile>()
                    .Where(x => x.Id == id)
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Version == version)
                    .Set(x => x.Status, neu.Status)
                    .Set(x => x.Betrag, neu.Betrag)
                    .Set(x => x.Datum, PostgrestZeit.AlsDatum(neu.Datum))
                    .Set(x => x.ZustaendigUserId, neu.ZustaendigUserId)
                    .Set(x => x.ZustaendigName, Kurz(neu.ZustaendigName, 200))
                    .Set(x => x.Text, Kurz(neu.Text, Seite))
                    .Set(x => x.GeaendertVon, Kurz(Wer(neu.GeaendertVon), 200))
                    .Set(x => x.GeaendertAm, DateTime.UtcNow)
                    .Set(x => x.Version, version + 1)
                    .Update(cancellationToken: ct);

                var zeile = geschrieben.Models.FirstOrDefault();
                if (zeile != null)
                {
                    return Geschrieben(Lies(zeile));
                }

                // Conflict path: the current note is reread within the firm, and it is null when
                // not found.
                var vorhanden = await LiesVermerkAsync(firmaId, id, ct);
                return new ForderungsSchreibergebnis<ForderungVermerk>(ForderungsSchreibart.Konflikt, vorhanden);
            }
            catch (Exception ex) when (IstMigrationFehlt(ex))
            {
                return NichtVerfuegbar<ForderungVermerk>();
            }
        }

        /// <summary>
        /// Shared by LegeVermerkAnAsync and SchlageVermerkVorAsync. It has no catch of its own, so
        /// missing tables are handled by the callers' filters, and it relies on the firm id the
        /// caller has already resolved.
        /// </summary>
        private async Task<ForderungVermerk> FuegeVermerkEinAsync(int firmaId, ForderungVermerk neu,
            CancellationToken ct)
        {
            var angelegtVon = Kurz(Wer(neu.AngelegtVon), 200);
            var jetzt = DateTime.UtcNow;

            // A blank Herkunft becomes "manuell". Creator and editor are the same Wer result, both
            // timestamps share jetzt, and Version starts at 1. Text is cut to 1000 characters
            // (Seite), ZustaendigName to 200 and QuelleAuszug to 300.
            var zeile = new VermerkZeile
            {
                FirmaId = firmaId,
                RechnungId = neu.RechnungId,
                KundeId = neu.KundeId,
                Art = neu.Art,
                Unterart = neu.Unterart,
                Status = neu.Status,
                Betrag = neu.Betrag,
                Datum = PostgrestZeit.AlsDatum(neu.Datum),
                ZustaendigUserId = neu.ZustaendigUserId,
                ZustaendigName = Kurz(neu.ZustaendigName, 200),
                Text = Kurz(neu.Text, Seite),
                QuelleArt = neu.QuelleArt,
                QuelleId = neu.QuelleId,
                QuelleDatum = PostgrestZeit.AlsDatum(neu.QuelleDatum),
                QuelleSeite = neu.QuelleSeite,
                QuelleAuszug = Kurz(neu.QuelleAuszug, 300),
                Herkunft = string.IsNullOrWhiteSpace(neu.Herkunft) ? "manuell" : neu.Herkunft,
                SitzungId = neu.SitzungId,
                AngelegtVon = angelegtVon,
                UserId = _db.CurrentBenutzerFirma?.User_Id,
                AngelegtAm = jetzt,
                GeaendertVon = angelegtVon,
                GeaendertAm = jetzt,
                Version = 1,
            };

            var antwort = await _db.Client.From<VermerkZeile>().Insert(zeile, cancellationToken: ct);
            // The model from the answer is mapped because it carries the database-assigned Id; an
            // empty answer throws.
            var angelegt = antwort.Models.FirstOrDefault()
                           ?? throw new InvalidOperationException(
                               "Der Vermerk wurde angelegt, aber die Antwort enthielt keine Zeile.");
            return Lies(angelegt);
        }

        /// <summary>Vermerke je Seite von 1.000 Zeilen; die Mengen sind nach oben hin offen.</summary>
        private Task<List<VermerkZeile>> LadeVermerkeAsync(int firmaId, string? spalte,
            IReadOnlyList<int>? ids, CancellationToken ct)
        {
            // With both spalte and ids set, the rows are restricted by an in-list on that column;
            // with either one null, all notes of the firm are loaded. spalte is used as the column
            // name exactly as given.
            return ExportSeitenLader.LadeAlleNachLongIdAsync(
                async letzteId =>
                {
                    var abfrage = _db.Client.From<VermerkZeile>().Where(x => x.FirmaId == firmaId);
                    if (spalte != null && ids != null)
                    {
                        // The ids are boxed into a List<object> for the In filter.
                        abfrage = abfrage.Filter(spalte, Operator.In, ids.Select(i => (object)i).ToList());
                    }

                    // The id condition and the ascending order make each page continue after the
                    // last Id of the page before, and Range(0, 999) caps a page at 1000 rows.
                    return (await abfrage.Where(x => x.Id > letzteId)
                                         .Order(x => x.Id, Ordering.Ascending, NullPosition.First)
                                         .Range(0, 999)
                                         .Get(ct)).Models;
                },
                z => z.Id,
                "Die Vermerke konnten nicht vollständig geladen werden (ungültige Datenseite).");
        }

        #endregion

        #region Lesen, je Zeile eine Abfrage

        /// <summary>
        /// Both the Id and the firm must match, so an Id from another firm reads as null. Limit(1)
        /// asks for at most one row.
        /// </summary>
        private async Task<ForderungsSitzung?> LiesSitzungAsync(int firmaId, long id, CancellationToken ct)
        {
            var antwort = await _db.Client.From<SitzungZeile>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == firmaId)
                .Limit(1)
                .Get(ct);
            var zeile = antwort.Models.FirstOrDefault();
            return zeile is null ? null : Lies(zeile);
        }

        private async Task<ForderungsSitzung?> LiesSitzungNachSchluesselAsync(int firmaId, Guid schluessel,
            CancellationToken ct)
        {
            // The key is sent through Filter as text in the "D" format: 32 hex digits in
            // hyphen-separated groups.
            var antwort = await _db.Client.From<SitzungZeile>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("schluessel", Operator.Equals, schluessel.ToString("D"))
                .Limit(1)
                .Get(ct);
            var zeile = antwort.Models.FirstOrDefault();
            return zeile is null ? null : Lies(zeile);
        }

        /// <summary>
        /// Same firm-scoped lookup as LiesSitzungAsync; it provides the conflict answer of
        /// SchreibeFallAsync.
        /// </summary>
        private async Task<ForderungsFall?> LiesFallAsync(int firmaId, long id, CancellationToken ct)
        {
            var antwort = await _db.Client.From<FallZeile>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == firmaId)
                .Limit(1)
                .Get(ct);
            var zeile = antwort.Models.FirstOrDefault();
            return zeile is null ? null : Lies(zeile);
        }

        /// <summary>
        /// Firm-scoped lookup that provides the conflict answer of SchreibeVermerkAsync.
        /// </summary>
        private async Task<ForderungVermerk?> LiesVermerkAsync(int firmaId, long id, CancellationToken ct)
        {
            var antwort = await _db.Client.From<VermerkZeile>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == firmaId)
                .Limit(1)
                .Get(ct);
            var zeile = antwort.Models.FirstOrDefault();
            return zeile is null ? null : Lies(zeile);
        }

        #endregion

        #region Abbildung

        /// <summary>
        /// Builds an insert row. RechnungNr is cut to 50 characters and becomes empty when null,
        /// and KundeName is cut to 300. Waehrung falls back to EUR, date columns go through
        /// PostgrestZeit.AlsDatum and timestamps through AlsUtc. Version 1 and one shared jetzt for
        /// both time fields mark a fresh row, and Id is left for the database.
        /// </summary>
        private static FallZeile NeueFallZeile(int firmaId, long sitzungId, ForderungsFall f, DateTime jetzt)
        {
            return new FallZeile
            {
                FirmaId = firmaId,
                SitzungId = sitzungId,
                RechnungId = f.RechnungId,
                RechnungNr = Kurz(f.RechnungNr, 50) ?? string.Empty,
                KundeId = f.KundeId,
                KundeName = Kurz(f.KundeName, 300),
                Waehrung = Waehrung(f.Waehrung),
                Bearbeitungsstand = f.Bearbeitungsstand,
                Grund = f.Grund,
                Offen = f.Offen,
                OffenListe = f.OffenLautListe,
                Faellig = PostgrestZeit.AlsDatum(f.Faellig),
                TageUeberfaellig = f.TageUeberfaellig,
                Einteilung = f.Einteilung,
                NaechsteAktion = f.NaechsteAktion,
                Stufe = f.Stufe,
                Fallgruppe = f.Fallgruppe,
                Prioritaet = f.Prioritaet,
                Quellenstand = f.Quellenstand,
                Veraltet = f.Veraltet,
                EingabenHash = f.EingabenHash,
                AusgewertetAm = AlsUtc(f.AusgewertetAm),
                BelegGeprueftAm = AlsUtc(f.BelegGeprueftAm),
                DatenJson = f.DatenJson,
                Version = 1,
                AngelegtAm = jetzt,
                GeaendertAm = jetzt,
            };
        }

        /// <summary>
        /// Null text columns become empty strings and AuswahlJson becomes "{}". Stichtag loses its
        /// time part, and timestamps are shown in local time. A missing AngelegtAm becomes
        /// default(DateTime), which is DateTime.MinValue.
        /// </summary>
        private static ForderungsSitzung Lies(SitzungZeile z)
        {
            return new ForderungsSitzung
            {
                Id = z.Id,
                FirmaId = z.FirmaId,
                Schluessel = z.Schluessel,
                Titel = z.Titel ?? string.Empty,
                Auswahlart = z.Auswahlart ?? string.Empty,
                AuswahlJson = z.AuswahlJson ?? "{}",
                Stichtag = z.Stichtag.Date,
                Status = z.Status ?? string.Empty,
                Erwartet = z.Erwartet,
                OcrErlaubt = z.OcrErlaubt,
                ZusammenfassungJson = z.ZusammenfassungJson,
                DatenStand = Lokal(z.DatenStand),
                LeaseBis = Lokal(z.LeaseBis),
                LeaseVon = z.LeaseVon,
                AngelegtVon = z.AngelegtVon,
                UserId = z.UserId,
                AngelegtAm = Lokal(z.AngelegtAm) ?? default,
                GeaendertAm = Lokal(z.GeaendertAm) ?? default,
                GeaendertVon = z.GeaendertVon,
                Version = z.Version,
            };
        }

        /// <summary>
        /// Waehrung goes through the same fallback as on writing, so a stored null or blank
        /// currency reads as EUR. Faellig keeps only its date part. RechnungNr, Bearbeitungsstand,
        /// Fallgruppe and Quellenstand become empty strings when null.
        /// </summary>
        private static ForderungsFall Lies(FallZeile z)
        {
            return new ForderungsFall
            {
                Id = z.Id,
                FirmaId = z.FirmaId,
                SitzungId = z.SitzungId,
                RechnungId = z.RechnungId,
                RechnungNr = z.RechnungNr ?? string.Empty,
                KundeId = z.KundeId,
                KundeName = z.KundeName,
                Waehrung = Waehrung(z.Waehrung),
                Bearbeitungsstand = z.Bearbeitungsstand ?? string.Empty,
                Grund = z.Grund,
                Offen = z.Offen,
                OffenLautListe = z.OffenListe,
                Faellig = z.Faellig?.Date,
                TageUeberfaellig = z.TageUeberfaellig,
                Einteilung = z.Einteilung,
                NaechsteAktion = z.NaechsteAktion,
                Stufe = z.Stufe,
                Fallgruppe = z.Fallgruppe ?? string.Empty,
                Prioritaet = z.Prioritaet,
                Quellenstand = z.Quellenstand ?? string.Empty,
                Veraltet = z.Veraltet,
                EingabenHash = z.EingabenHash,
                AusgewertetAm = Lokal(z.AusgewertetAm),
                BelegGeprueftAm = Lokal(z.BelegGeprueftAm),
                DatenJson = z.DatenJson,
                Version = z.Version,
                AngelegtAm = Lokal(z.AngelegtAm) ?? default,
                GeaendertAm = Lokal(z.GeaendertAm) ?? default,
            };
        }

        /// <summary>
        /// A null Sha256 reads as an empty string, and a null ErzeugtAm reads as DateTime.MinValue.
        /// </summary>
        private static ForderungsExtrakt Lies(ExtraktZeile z)
        {
            return new ForderungsExtrakt
            {
                Id = z.Id,
                FirmaId = z.FirmaId,
                Sha256 = z.Sha256 ?? string.Empty,
                ExtraktorVersion = z.ExtraktorVersion,
                Seiten = z.Seiten,
                GeleseneSeiten = z.GeleseneSeiten,
                Textschicht = z.Textschicht,
                Ocr = z.Ocr,
                FelderJson = z.FelderJson,
                Text = z.Text,
                ErzeugtAm = Lokal(z.ErzeugtAm) ?? default,
            };
        }

        /// <summary>
        /// Art, Status and Herkunft become empty strings when null, while Unterart and the source
        /// fields stay null. Datum and QuelleDatum keep only their date part.
        /// </summary>
        private static ForderungVermerk Lies(VermerkZeile z)
        {
            return new ForderungVermerk
            {
                Id = z.Id,
                FirmaId = z.FirmaId,
                RechnungId = z.RechnungId,
                KundeId = z.KundeId,
                Art = z.Art ?? string.Empty,
                Unterart = z.Unterart,
                Status = z.Status ?? string.Empty,
                Betrag = z.Betrag,
                Datum = z.Datum?.Date,
                ZustaendigUserId = z.ZustaendigUserId,
                ZustaendigName = z.ZustaendigName,
                Text = z.Text,
                QuelleArt = z.QuelleArt,
                QuelleId = z.QuelleId,
                QuelleDatum = z.QuelleDatum?.Date,
                QuelleSeite = z.QuelleSeite,
                QuelleAuszug = z.QuelleAuszug,
                Herkunft = z.Herkunft ?? string.Empty,
                SitzungId = z.SitzungId,
                AngelegtVon = z.AngelegtVon,
                UserId = z.UserId,
                AngelegtAm = Lokal(z.AngelegtAm) ?? default,
                GeaendertVon = z.GeaendertVon,
                GeaendertAm = Lokal(z.GeaendertAm) ?? default,
                Version = z.Version,
            };
        }

        /// <summary>
        /// Der Anzeigename des angemeldeten Benutzers; der aus dem Modell übergebene Name gilt nur,
        /// wenn es keinen gibt.
        /// </summary>
        private string? Wer(string? ausModell)
        {
            var namen = _db.CurrentBenutzerFirma?.AnzeigeName;
            var wer = string.IsNullOrWhiteSpace(namen) ? ausModell : namen;
            // Example: a blank display name and an AngelegtVon of "  x  " give "x". When both are
            // blank the result is null and the column stays empty.
            return string.IsNullOrWhiteSpace(wer) ? null : wer.Trim();
        }

        /// <summary>
        /// A null hash becomes an empty string instead of throwing. Trimming and lowercasing make
        /// the lookup in ExtraktAsync agree with the stored value.
        /// </summary>
        private static string Kennung(string sha256) => (sha256 ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// A blank currency becomes "EUR", and other values are trimmed. It is used both when
        /// writing and when reading cases.
        /// </summary>
        private static string Waehrung(string? waehrung) =>
            string.IsNullOrWhiteSpace(waehrung) ? "EUR" : waehrung.Trim();

        /// <summary>
        /// Keeps the first hoechstens UTF-16 characters; null and short texts pass unchanged.
        /// Example: "abcdef" with 3 gives "abc".
        /// </summary>
        private static string? Kurz(string? text, int hoechstens) =>
            text is null || text.Length <= hoechstens ? text : text[..hoechstens];

        /// <summary>
        /// Wraps a state as Geschrieben; the state may be a new row or one that already existed.
        /// </summary>
        private static ForderungsSchreibergebnis<T> Geschrieben<T>(T? stand) where T : class =>
            new(ForderungsSchreibart.Geschrieben, stand);

        /// <summary>
        /// Result for missing tables: NichtVerfuegbar with no state.
        /// </summary>
        private static ForderungsSchreibergebnis<T> NichtVerfuegbar<T>() where T : class =>
            new(ForderungsSchreibart.NichtVerfuegbar, null);

        /// <summary>Das Modell zeigt Lokalzeit; gespeichert ist UTC.</summary>
        private static DateTime? Lokal(DateTime? utc) =>
            utc is null ? null : PostgrestZeit.AlsUtc(utc.Value).ToLocalTime();

        /// <summary>
        /// Values already marked UTC pass unchanged. Unspecified and Local values are both taken as
        /// local time and converted. Example: 12:00 Unspecified on a machine at UTC+1 becomes 11:00
        /// UTC. Lokal performs the reverse step when reading.
        /// </summary>
        private static DateTime? AlsUtc(DateTime? lokal)
        {
            if (lokal is null)
            {
                return null;
            }

            return lokal.Value.Kind == DateTimeKind.Utc
                ? lokal.Value
                : DateTime.SpecifyKind(lokal.Value, DateTimeKind.Local).ToUniversalTime();
        }

        #endregion

        #region Zeilen

        /// <summary>
        /// Row of forderungsanalyse_sitzungen. With shouldInsert false in PrimaryKey, Insert leaves
        /// id out, so the database assigns it. Timestamp columns use UtcTimestamptzConverter;
        /// Stichtag has no converter and is written through PostgrestZeit.AlsDatum.
        /// </summary>
        [Table("forderungsanalyse_sitzungen")]
        private sealed class SitzungZeile : BaseModel
        {
            [PrimaryKey("id", false)] public long Id { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            /// <summary>
            /// The key LegeSitzungAnAsync uses to find the stored session after a unique violation.
            /// </summary>
            [Column("schluessel")]
            public Guid Schluessel { get; set; }

            [Column("titel")]
            public string? Titel { get; set; }

            [Column("auswahlart")]
            public string? Auswahlart { get; set; }

            [Column("auswahl_json")]
            public string? AuswahlJson { get; set; }

            [Column("stichtag")]
            public DateTime Stichtag { get; set; }

            [Column("status")]
            public string? Status { get; set; }

            [Column("erwartet")]
            public int Erwartet { get; set; }

            [Column("ocr_erlaubt")]
            public bool OcrErlaubt { get; set; }

            [Column("zusammenfassung_json")]
            public string? ZusammenfassungJson { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("daten_stand")]
            public DateTime? DatenStand { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("lease_bis")]
            public DateTime? LeaseBis { get; set; }

            [Column("lease_von")]
            public string? LeaseVon { get; set; }

            [Column("angelegt_von")]
            public string? AngelegtVon { get; set; }

            [Column("user_id")]
            public Guid? UserId { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("angelegt_am")]
            public DateTime? AngelegtAm { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("geaendert_am")]
            public DateTime GeaendertAm { get; set; }

            [Column("geaendert_von")]
            public string? GeaendertVon { get; set; }

            /// <summary>
            /// Counter of the optimistic update; each successful SchreibeSitzungAsync raises it by
            /// one.
            /// </summary>
            [Column("version")]
            public int Version { get; set; }
        }

        /// <summary>
        /// Row of forderungsanalyse_faelle, one per invoice in a session. Unlike sessions and
        /// notes, it has no creator or editor columns.
        /// </summary>
        [Table("forderungsanalyse_faelle")]
        private sealed class FallZeile : BaseModel
        {
            [PrimaryKey("id", false)] public long Id { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            [Column("sitzung_id")]
            public long SitzungId { get; set; }

            /// <summary>
            /// The duplicate key that LegeFaelleAnAsync checks within a session before inserting.
            /// </summary>
            [Column("rechnung_id")]
            public int RechnungId { get; set; }

            [Column("rechnung_nr")]
            public string? RechnungNr { get; set; }

            [Column("kunde_id")]
            public int? KundeId { get; set; }

            [Column("kunde_name")]
            public string? KundeName { get; set; }

            [Column("waehrung")]
            public string? Waehrung { get; set; }

            [Column("bearbeitungsstand")]
            public string? Bearbeitungsstand { get; set; }

            [Column("grund")]
            public string? Grund { get; set; }

            [Column("offen")]
            public decimal? Offen { get; set; }

            [Column("offen_liste")]
            public decimal? OffenListe { get; set; }

            [Column("faellig")]
            public DateTime? Faellig { get; set; }

            [Column("tage_ueberfaellig")]
            public int? TageUeberfaellig { get; set; }

            [Column("einteilung")]
            public string? Einteilung { get; set; }

            [Column("naechste_aktion")]
            public string? NaechsteAktion { get; set; }

            [Column("stufe")]
            public int? Stufe { get; set; }

            [Column("fallgruppe")]
            public string? Fallgruppe { get; set; }

            [Column("prioritaet")]
            public int Prioritaet { get; set; }

            [Column("quellenstand")]
            public string? Quellenstand { get; set; }

            [Column("veraltet")]
            public bool Veraltet { get; set; }

            [Column("eingaben_hash")]
            public string? EingabenHash { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("ausgewertet_am")]
            public DateTime? AusgewertetAm { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("beleg_geprueft_am")]
            public DateTime? BelegGeprueftAm { get; set; }

            [Column("daten_json")]
            public string? DatenJson { get; set; }

            [Column("version")]
            public int Version { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("angelegt_am")]
            public DateTime? AngelegtAm { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("geaendert_am")]
            public DateTime GeaendertAm { get; set; }
        }

        /// <summary>
        /// Row of forderungsanalyse_extrakte. ExtraktAsync finds it by firm, normalised Sha256 and
        /// ExtraktorVersion, and this class only inserts and reads it, never updates it.
        /// </summary>
        [Table("forderungsanalyse_extrakte")]
        private sealed class ExtraktZeile : BaseModel
        {
            [PrimaryKey("id", false)] public long Id { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            /// <summary>
            /// Stored trimmed and lowercase, as produced by Kennung.
            /// </summary>
            [Column("sha256")]
            public string? Sha256 { get; set; }

            [Column("extraktor_version")]
            public int ExtraktorVersion { get; set; }

            [Column("seiten")]
            public int Seiten { get; set; }

            [Column("gelesene_seiten")]
            public int GeleseneSeiten { get; set; }

            [Column("textschicht")]
            public bool Textschicht { get; set; }

            [Column("ocr")]
            public bool Ocr { get; set; }

            [Column("felder_json")]
            public string? FelderJson { get; set; }

            [Column("text")]
            public string? Text { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("erzeugt_am")]
            public DateTime? ErzeugtAm { get; set; }
        }

        /// <summary>
        /// Row of forderung_vermerke. Through the nullable RechnungId and KundeId a note may point
        /// to an invoice, a customer, both or neither, and SitzungId is optional as well.
        /// </summary>
        [Table("forderung_vermerke")]
        private sealed class VermerkZeile : BaseModel
        {
            [PrimaryKey("id", false)] public long Id { get; set; }

            [Column("firma_id")]
            public int FirmaId { get; set; }

            [Column("rechnung_id")]
            public int? RechnungId { get; set; }

            [Column("kunde_id")]
            public int? KundeId { get; set; }

            [Column("art")]
            public string? Art { get; set; }

            [Column("unterart")]
            public string? Unterart { get; set; }

            [Column("status")]
            public string? Status { get; set; }

            [Column("betrag")]
            public decimal? Betrag { get; set; }

            /// <summary>
            /// Datum and QuelleDatum have no UTC converter and are written through
            /// PostgrestZeit.AlsDatum.
            /// </summary>
            [Column("datum")]
            public DateTime? Datum { get; set; }

            [Column("zustaendig_user_id")]
            public Guid? ZustaendigUserId { get; set; }

            [Column("zustaendig_name")]
            public string? ZustaendigName { get; set; }

            [Column("text")]
            public string? Text { get; set; }

            [Column("quelle_art")]
            public string? QuelleArt { get; set; }

            [Column("quelle_id")]
            public string? QuelleId { get; set; }

            [Column("quelle_datum")]
            public DateTime? QuelleDatum { get; set; }

            [Column("quelle_seite")]
            public int? QuelleSeite { get; set; }

            [Column("quelle_auszug")]
            public string? QuelleAuszug { get; set; }

            [Column("herkunft")]
            public string? Herkunft { get; set; }

            [Column("sitzung_id")]
            public long? SitzungId { get; set; }

            [Column("angelegt_von")]
            public string? AngelegtVon { get; set; }

            [Column("user_id")]
            public Guid? UserId { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("angelegt_am")]
            public DateTime? AngelegtAm { get; set; }

            [Column("geaendert_von")]
            public string? GeaendertVon { get; set; }

            [JsonConverter(typeof(UtcTimestamptzConverter))]
            [Column("geaendert_am")]
            public DateTime GeaendertAm { get; set; }

            /// <summary>
            /// Raised by one on each successful SchreibeVermerkAsync.
            /// </summary>
            [Column("version")]
            public int Version { get; set; }
        }

        #endregion
    }
}
