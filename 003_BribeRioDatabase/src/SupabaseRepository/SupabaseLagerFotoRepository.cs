/*
 * Reads and writes shelf photos (LagerFoto) and their markings through a Supabase/PostgREST
 * client. Table queries first ensure a valid session and filter by the current company id, and
 * photo timestamps are converted to UTC before they are returned. Image loading, saving and
 * deleting call database functions through Rpc, and RegalfotoRpcFormat builds their arguments or
 * reads their replies. Image loading and deleting call GetLagerFotoAsync first, so a photo that
 * does not exist or belongs to another company stops there with null or false. Errors that
 * IstFehlendesObjekt recognises become empty lists, null, false or a Fehler status, and other
 * exceptions propagate.
 */
using BribeRio.Database.Regalfoto;
using BribeRio.SharedModels.Lager.Regalfoto;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using Supabase.Postgrest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database.SupabaseRepository
{
    public sealed class SupabaseLagerFotoRepository : ILagerFotoRepository
    {
        /// <summary>
        /// These names must match the database functions; if a function is missing, the resulting
        /// PGRST202 or 42883 error is caught as a missing object.
        /// </summary>
        public const string RpcSpeichern = "regalfoto_speichern";
        public const string RpcBild = "lager_foto_bild";
        public const string RpcLoeschen = "regalfoto_loeschen";
        private readonly DatabaseSupabase _db;

        public SupabaseLagerFotoRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>Erkennt das Fehlen erst deployter Migrationen in der PostgREST-Antwort (PGRST205, PostgreSQL 42P01). PGRST204 (fehlende Spalte) gehört ausdrücklich nicht hierher – die Spalten gehören zur deployten Migration.</summary>
        public static bool IstFehlendesObjekt(string? text)
        {
            // Null, empty or whitespace text never counts as a missing object.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // This check runs first, so a text that contains PGRST204 together with another code,
            // such as "PGRST204 … 42P01", still returns false.
            if (text.Contains("PGRST204", StringComparison.Ordinal))
            {
                return false;
            }

            // Plain substring tests: codes are compared case-sensitively and the English phrases
            // case-insensitively. PGRST205 and 42P01 cover missing tables, and PGRST202 and 42883
            // cover missing functions.
            return text.Contains("PGRST205", StringComparison.Ordinal)
                   || text.Contains("PGRST202", StringComparison.Ordinal)
                   || text.Contains("42P01", StringComparison.Ordinal)
                   || text.Contains("42883", StringComparison.Ordinal)
                   || text.Contains("could not find the table", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("could not find the function", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exception overload used in the catch filters; it tests the text that Fehlertext extracts
        /// from the exception.
        /// </summary>
        private static bool IstFehlendesObjekt(Exception ex)
        {
            return IstFehlendesObjekt(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));
        }

        public async Task<List<LagerFoto>> GetLagerFotosAsync()
        {
            try
            {
                await _db.EnsureSessionValidAsync();
                var firmaId = _db.GetFirmaIdOrThrow();
                // Sorting by Id only fixes the input order; SortiereFotos then decides the order
                // that is returned.
                var response = await _db.Client
                    .From<LagerFoto>()
                    .Where(x => x.FirmaId == firmaId)
                    .Order(x => x.Id, Constants.Ordering.Ascending)
                    .Get();
                return RegalfotoAuftragsRegeln.SortiereFotos(response.Models.Select(Normalisiere));
            }
            catch (Exception ex) when (IstFehlendesObjekt(ex))
            {
                return new List<LagerFoto>();
            }
        }

        public async Task<LagerFoto?> GetLagerFotoAsync(int fotoId)
        {
            // Ids of zero or below return null without a network call.
            if (fotoId <= 0)
            {
                return null;
            }

            try
            {
                await _db.EnsureSessionValidAsync();
                var firmaId = _db.GetFirmaIdOrThrow();
                // Filtering on both FirmaId and Id means an id from another company returns no row
                // and therefore null.
                var response = await _db.Client
                    .From<LagerFoto>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Id == fotoId)
                    .Limit(1)
                    .Get();
                var foto = response.Models.FirstOrDefault();
                return foto == null ? null : Normalisiere(foto);
            }
            catch (Exception ex) when (IstFehlendesObjekt(ex))
            {
                return null;
            }
        }

        /// <summary>Die erste Anfrage prüft auch den Mandanten.</summary>
        public async Task<byte[]?> GetLagerFotoBildAsync(int fotoId, bool nurVorschau)
        {
            // The lager_foto_bild call receives only the photo id, so this lookup does the company
            // check and also ensures the session, at the cost of one extra request.
            if (await GetLagerFotoAsync(fotoId) == null)
            {
                return null;
            }

            try
            {
                var antwort = await _db.Client.Rpc(RpcBild, new Dictionary<string, object?>
                {
                    ["p_foto_id"] = fotoId,
                    ["p_nur_vorschau"] = nurVorschau
                });
                // A null reply yields null Content, which is passed on to LiesBild unchanged.
                return RegalfotoRpcFormat.LiesBild(antwort?.Content);
            }
            catch (Exception ex) when (IstFehlendesObjekt(ex))
            {
                return null;
            }
        }

        public async Task<List<LagerFotoMarkierung>> GetLagerFotoMarkierungenAsync(int fotoId)
        {
            if (fotoId <= 0)
            {
                return new List<LagerFotoMarkierung>();
            }

            try
            {
                await _db.EnsureSessionValidAsync();
                var firmaId = _db.GetFirmaIdOrThrow();
                // Rows are ordered by Sortierung, and ties are broken by Id so the order is
                // stable.
                var response = await _db.Client
                    .From<LagerFotoMarkierung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.LagerFotoId == fotoId)
                    .Order(x => x.Sortierung, Constants.Ordering.Ascending)
                    .Order(x => x.Id, Constants.Ordering.Ascending)
                    .Get();
                return response.Models.ToList();
            }
            catch (Exception ex) when (IstFehlendesObjekt(ex))
            {
                return new List<LagerFotoMarkierung>();
            }
        }

        public async Task<List<LagerFotoMarkierung>> GetLagerFotoMarkierungenFuerLagerortAsync(int lagerortId)
        {
            if (lagerortId <= 0)
            {
                return new List<LagerFotoMarkierung>();
            }

            try
            {
                await _db.EnsureSessionValidAsync();
                var firmaId = _db.GetFirmaIdOrThrow();
                // Rows are grouped by photo, then ordered by Sortierung and Id inside each photo.
                var response = await _db.Client
                    .From<LagerFotoMarkierung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.LagerortId == lagerortId)
                    .Order(x => x.LagerFotoId, Constants.Ordering.Ascending)
                    .Order(x => x.Sortierung, Constants.Ordering.Ascending)
                    .Order(x => x.Id, Constants.Ordering.Ascending)
                    .Get();
                return response.Models.ToList();
            }
            catch (Exception ex) when (IstFehlendesObjekt(ex))
            {
                return new List<LagerFotoMarkierung>();
            }
        }

        public async Task<RegalfotoSpeicherErgebnis> SpeichereRegalfotoAsync(RegalfotoSpeicherauftrag auftrag)
        {
            if (auftrag == null)
            {
                throw new ArgumentNullException(nameof(auftrag));
            }

            // Validation runs before any session or network work; invalid input returns Ungueltig
            // with its reason instead of throwing, and only a null order throws.
            var fehler = RegalfotoAuftragsRegeln.PruefeEingabe(auftrag);
            if (fehler != null)
            {
                return new RegalfotoSpeicherErgebnis
                {
                    Status = RegalfotoSpeicherStatus.Ungueltig,
                    Grund = fehler
                };
            }

            // These calls are outside the try block, so their exceptions always propagate, even
            // when the text would match a missing object.
            await _db.EnsureSessionValidAsync();
            var firmaId = _db.GetFirmaIdOrThrow();
            // This must run before BaueAuftrag so that any change it makes to auftrag ends up in
            // the payload.
            RegalfotoAuftragsRegeln.ErgaenzeNeueLagerorte(auftrag);

            try
            {
                var antwort = await _db.Client.Rpc(RpcSpeichern, new Dictionary<string, object?>
                {
                    ["p_auftrag"] = RegalfotoRpcFormat.BaueAuftrag(auftrag, firmaId)
                });
                // The reply is read together with the same order and company id that were sent.
                return RegalfotoRpcFormat.LiesErgebnis(antwort?.Content, auftrag, firmaId);
            }
            catch (Exception ex) when (IstFehlendesObjekt(ex))
            {
                // A missing migration is reported as a Fehler status rather than as an exception.
                return new RegalfotoSpeicherErgebnis
                {
                    Status = RegalfotoSpeicherStatus.Fehler,
                    Grund = "Migration fehlt"
                };
            }
        }

        /// <summary>
        /// The expected change level is passed unchanged as p_erwarteter_stand, and the returned
        /// bool comes only from the function's reply.
        /// </summary>
        public async Task<bool> LoescheLagerFotoAsync(int fotoId, int erwarteterAenderungsstand)
        {
            // The same company check as for images, because the delete function also receives only
            // the photo id.
            if (await GetLagerFotoAsync(fotoId) == null)
            {
                return false;
            }

            try
            {
                var antwort = await _db.Client.Rpc(RpcLoeschen, new Dictionary<string, object?>
                {
                    ["p_foto_id"] = fotoId,
                    ["p_erwarteter_stand"] = erwarteterAenderungsstand
                });
                return RegalfotoRpcFormat.LiesWahrheitswert(antwort?.Content);
            }
            catch (Exception ex) when (IstFehlendesObjekt(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Changes the given instance in place and returns it, so the Select calls need no copy.
        /// </summary>
        private static LagerFoto Normalisiere(LagerFoto foto)
        {
            foto.ErstelltAm = PostgrestZeit.AlsUtc(foto.ErstelltAm);
            foto.GeaendertAm = PostgrestZeit.AlsUtc(foto.GeaendertAm);
            return foto;
        }
    }
}
