/*
 * Mirrors legacy payment receipts into the Supabase payment ledger. Creating a mirror first marks
 * any earlier ledger transaction for the same legacy payment as cancelled. It then inserts a new
 * transaction and, once that has a positive ID, one allocation row. The three mirroring methods
 * catch all exceptions, so ledger failures never reach the caller.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using Supabase.Postgrest;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.SupabaseRepository;

public sealed class SupabaseZahlungsledgerSchreiber : IZahlungsledgerSchreiber
{
    private readonly DatabaseSupabase _db;

    public SupabaseZahlungsledgerSchreiber(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task SpiegleAnlageAsync(ZahlungseingangModel alt, CancellationToken ct = default)
    {
        try
        {
            if (alt == null) return;
            // The plan supplies every ledger field from the legacy model; if it reports the
            // payment as not mirrorable, nothing is written and earlier mirrors stay untouched.
            var plan = ZahlungsledgerSpiegelPlan.Aus(alt);
            if (!plan.IstSpiegelbar) return;

            // Cancelling earlier mirrors first means repeated mirroring of the same payment leaves
            // older postings marked cancelled instead of stacking active ones.
            await SpiegleLoeschungAsync(alt.Id, ct);

            var tx = new PaymentTransaction
            {
                FirmaId = plan.FirmaId,
                UserId = plan.UserId,
                Buchungsdatum = plan.Buchungsdatum,
                Wertstellungsdatum = plan.Wertstellungsdatum,
                // Vorzeichen eingeschlossen – das Ledger selbst verträgt sie (Altdaten-
                // Stornos); nur der Lauf-Import tut das ab heute nicht mehr.
                Betrag = plan.Betrag,
                Waehrung = "EUR",
                Richtung = plan.Richtung,
                Verwendungszweck = plan.Verwendungszweck,
                Quelle = plan.Quelle,
                Status = plan.Status,
                DatumsGuete = plan.DatumsGuete,
                AltZahlungId = plan.AltZahlungId,
                ErstelltAm = DateTime.UtcNow
            };
            var resp = await _db.Client.From<PaymentTransaction>().Insert(tx, cancellationToken: ct);
            var angelegt = resp?.Models?.FirstOrDefault();
            // Without a stored row carrying a positive ID there is nothing to allocate against, so
            // the transaction stays without an allocation.
            if (angelegt == null || angelegt.Id <= 0) return;

            await _db.Client.From<PaymentAllocation>().Insert(new PaymentAllocation
            {
                FirmaId = plan.FirmaId,
                PaymentTransactionId = angelegt.Id,
                DokumentId = plan.DokumentId,
                BelegId = plan.BelegId,
                Betrag = plan.Betrag,
                Typ = plan.Typ
            }, cancellationToken: ct);
        }
        catch
        {
            // Ledger-Aussetzer dürfen das alte Geschäft nie zum Scheitern bringen.
        }
    }

    /// <summary>
    /// A change is mirrored as cancel-then-create; for a null model, the cancel step receives 0 and
    /// does nothing.
    /// </summary>
    public async Task SpiegleAenderungAsync(ZahlungseingangModel alt, CancellationToken ct = default)
    {
        try
        {
            await SpiegleLoeschungAsync(alt?.Id ?? 0, ct);
            if (alt != null) await SpiegleAnlageAsync(alt, ct);
        }
        catch
        {
        }
    }

    public async Task SpiegleLoeschungAsync(int altZahlungId, CancellationToken ct = default)
    {
        try
        {
            // IDs of zero or below, including the 0 passed for a null model, are ignored.
            if (altZahlungId <= 0) return;
            // Soft-Storno statt Löschung: Postings dürfen niemals verschwinden.
            await _db.Client.From<PaymentTransaction>()
                .Filter("alt_zahlung_id", Constants.Operator.Equals, altZahlungId)
                .Set(x => x.Status, PaymentTransactionStatus.Storniert)
                .Update();
        }
        catch
        {
        }
    }

    /// <summary>
    /// No follow-up work is done here; the task always completes with 0.
    /// </summary>
    public Task<int> NachlaufAsync(CancellationToken ct = default) => Task.FromResult(0);
}
