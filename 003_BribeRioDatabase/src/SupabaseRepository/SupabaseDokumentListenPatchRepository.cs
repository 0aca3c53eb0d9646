/*
 * Applies a bulk status change to one document through the dokument_listen_patch function and
 * returns the updated Dokument. The patch is checked first, and its company must equal the
 * session's company. Its change flags and values are then sent as JSON with a new request id. A
 * missing response throws InvalidOperationException.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Cloud-Massenstatus für Belege.
/// </summary>
public sealed class SupabaseDokumentListenPatchRepository : IDokumentListenPatchRepository
{
    public SupabaseDokumentListenPatchRepository(DatabaseSupabase db) { _db = db; }
    private readonly DatabaseSupabase _db;

    public async Task<Dokument> AnwendenAsync(DokumentListenPatch patch)
    {
        patch.Pruefe();
        if (_db.GetFirmaIdOrThrow() != patch.FirmaId)
            throw new UnauthorizedAccessException("Firma hat sich geändert.");
        // Created once outside the retry lambda, so every retry of this call sends the same
        // request id.
        var request = Guid.NewGuid();
        // Each value is paired with an _aendern flag, and a null Bemerkung is sent as an empty
        // string.
        var daten = new JObject
        {
            ["status_aendern"] = patch.StatusAendern,
            ["status"] = patch.Status,
            ["geliefert_aendern"] = patch.GeliefertAendern,
            ["geliefert"] = patch.Geliefert,
            ["gesendet_aendern"] = patch.GesendetAendern,
            ["gesendet"] = patch.Gesendet,
            ["bemerkung_aendern"] = patch.BemerkungAendern,
            ["bemerkung_ersetzen"] = patch.BemerkungErsetzen,
            ["bemerkung"] = patch.Bemerkung ?? "",
        };
        var antwort = await _db.WithAutoRetryAsync(
            () => _db.Client.Rpc<JObject>("dokument_listen_patch",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["p_firma_id"] = patch.FirmaId,
                    ["p_dokument_id"] = patch.DokumentId,
                    ["p_erwarteter_typ"] = patch.ErwarteterTyp,
                    ["p_request_id"] = request,
                    ["p_patch"] = daten,
                }));
        // The returned JSON is read with the serializer from
        // SupabaseDokumentZahlungsAtomik.Leser().
        return antwort?.ToObject<Dokument>(SupabaseDokumentZahlungsAtomik.Leser())
               ?? throw new InvalidOperationException("Massenbearbeitung ohne Antwort. Bitte Beleg neu laden.");
    }
}
