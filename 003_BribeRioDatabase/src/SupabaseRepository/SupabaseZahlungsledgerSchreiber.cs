/*
 * Mirrors payment records into a ledger through server RPCs. The three public mirror methods read
 * the current company id, hand the work to SpiegelAsync and swallow any exception it throws.
 * NachlaufAsync asks the server for the ids of incomplete ledger entries and loads each old
 * payment. It then re-mirrors that payment as a change, or as a deletion when no payment comes
 * back. SpiegelAsync checks the company and the signed-in user before it builds a ledger plan and
 * sends it with automatic retries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Spiegelt Zahlungsänderungen in den Zahlungsledger.
///
/// Fehler beim Spiegeln aus Anlage, Änderung oder Löschung werden geschluckt;
/// unvollständige Ledger-Einträge holt <see cref="NachlaufAsync"/> nach.
/// </summary>
public sealed class SupabaseZahlungsledgerSchreiber : IZahlungsledgerSchreiber
{
    private readonly DatabaseSupabase db;

    public SupabaseZahlungsledgerSchreiber(DatabaseSupabase db)
    {
        this.db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task SpiegleAnlageAsync(ZahlungseingangModel? alt, CancellationToken ct = default)
    {
        if (alt is null) return;
        // The company id is read here at call time and checked again inside SpiegelAsync; if it no
        // longer matches, the exception is swallowed below and nothing is mirrored.
        try { await SpiegelAsync(alt.Id, alt, ZahlungsAenderung.Anlage, db.GetFirmaIdOrThrow(), ct); }
        catch { }
    }

    public async Task SpiegleAenderungAsync(ZahlungseingangModel alt, CancellationToken ct = default)
    {
        if (alt is null) return;
        try { await SpiegelAsync(alt.Id, alt, ZahlungsAenderung.Aenderung, db.GetFirmaIdOrThrow(), ct); }
        catch { }
    }

    public async Task SpiegleLoeschungAsync(int altZahlungId, CancellationToken ct = default)
    {
        if (altZahlungId <= 0) return;

        try { await SpiegelAsync(altZahlungId, null, ZahlungsAenderung.Loeschung, db.GetFirmaIdOrThrow(), ct); }
        catch { }
    }

    // Die Firma ist bewusst ein Parameter: so bleibt die Ledger-Zeile der Firma treu,
    // in der die Operation geschehen ist, auch wenn die Firma inzwischen umgeschaltet wurde.
    private async Task SpiegelAsync(int id, ZahlungseingangModel? alt, ZahlungsAenderung art, int firmaId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Guards against a company switch between capturing firmaId and sending, so a row is never
        // written under the wrong company.
        if (firmaId != db.GetFirmaIdOrThrow())
            throw new UnauthorizedAccessException("Firma hat sich geändert.");
        // Throws when the session or user is null or the user id is not a GUID.
        if (!Guid.TryParse(db.Session?.User?.Id, out var userId))
            throw new UnauthorizedAccessException("Benutzer fehlt.");

        JToken? plan = null;
        if (alt is not null)
        {
            if (alt.FirmaId != firmaId)
                throw new UnauthorizedAccessException("Altzahlung gehört nicht zur Firma.");

            // Exactly one mutation goes in, so element [0] is its result; its "ledger" part
            // becomes the plan, or null when either is missing.
            plan = SupabaseDokumentZahlungsAtomik.BaueMutationen(
                firmaId, alt.UserId, new ZahlungsMutation[] { new ZahlungsMutation(art, alt) })[0]?["ledger"];
        }

        // Deletions carry no payment, so the plan is sent as JSON null; the returned number is not
        // used.
        await db.WithAutoRetryAsync<long?>(() => db.Client.Rpc<long?>("zahlungsledger_spiegel", new Dictionary<string, object>
        {
            ["p_firma_id"] = firmaId,
            ["p_user_id"]  = userId,
            ["p_alt_id"]   = id,
            ["p_art"]      = (int)art,
            ["p_plan"]     = plan ?? JValue.CreateNull()
        }), ct);
    }

    public async Task<int> NachlaufAsync(CancellationToken ct = default)
    {
        var firmaId = db.GetFirmaIdOrThrow();

        var lesung = await db.WithAutoRetryAsync<JObject>(() =>
            db.Client.Rpc<JObject>("zahlungsledger_unvollstaendig", new Dictionary<string, object>
            {
                ["p_firma_id"] = firmaId
            }), ct);
        // A response without "ids" gives an empty list, and the method returns 0.
        var ids = lesung["ids"]?.ToObject<List<int>>() ?? new List<int>();

        var erledigt = 0;
        foreach (var id in ids)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                var jAlt = await db.WithAutoRetryAsync<JObject>(() =>
                    db.Client.Rpc<JObject>("zahlungsledger_altzahlung", new Dictionary<string, object>
                    {
                        ["p_firma_id"] = firmaId,
                        ["p_alt_id"]   = id
                    }), ct);

                // Keine Altzahlung mehr vorhanden: der Eintrag wird als Löschung gespiegelt.
                var alt = jAlt?.ToObject<ZahlungseingangModel>(SupabaseDokumentZahlungsAtomik.Leser());
                var art = alt == null ? ZahlungsAenderung.Loeschung : ZahlungsAenderung.Aenderung;

                // Uses the firmaId read before the loop, so a company switch during the loop makes
                // each remaining item throw and go uncounted.
                await SpiegelAsync(id, alt, art, firmaId, ct);
                // Only items mirrored without an exception are counted; other failures are skipped
                // silently, while cancellation still propagates.
                erledigt++;
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        return erledigt;
    }
}
