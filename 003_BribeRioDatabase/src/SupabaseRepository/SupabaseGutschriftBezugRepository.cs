/*
 * Reads and replaces the links between credit notes and invoices, stored as GutschriftBezugZeile
 * rows in Supabase through Postgrest, and always restricted to the current firma. Each method that
 * queries first validates the session and then resolves the firma id. The two read methods return
 * a stand whose Eingerichtet flag is false when IstMigrationFehlt recognises the error.
 * ErsetzenAsync raises a dedicated exception in that case. KandidatenAsync looks up matching
 * receipts by normalised invoice number.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Beleg;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Gutschrift-Bezug gegen Supabase. Firma wird serverseitig gesetzt.
/// Fehlt die Tabelle (Migration nicht eingespielt),
/// meldet der Dienst einen leeren Stand – die bisherige Maske
/// bleibt ohne Fehler nutzbar.
/// </summary>
public sealed class SupabaseGutschriftBezugRepository : IGutschriftBezugRepository
{
    /// <summary>
    /// Shared client. It supplies the session check, the current firma and the current user.
    /// </summary>
    private readonly DatabaseSupabase _db;

    public SupabaseGutschriftBezugRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Null when there is no current user or the user id is Guid.Empty. It is stored as ErstelltVon
    /// on inserted rows.
    /// </summary>
    private Guid? Benutzer => _db.CurrentBenutzerFirma?.User_Id is { } u && u != Guid.Empty ? u : null;

    public async Task<GutschriftBezugStand> FuerGutschriftAsync(int gutschriftId, CancellationToken ct = default)
    {
        // The session is refreshed before the firma is read, so both the filter and the query use
        // the current login.
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            var resp = await _db.Client
                .From<GutschriftBezugZeile>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("gutschrift_id", Operator.Equals, gutschriftId)
                .Order("id", Ordering.Ascending)
                .Get(ct);
            // Eingerichtet is true even when the list is empty; only a missing table yields
            // NichtEingerichtet.
            return new GutschriftBezugStand
            {
                Eingerichtet = true,
                Zeilen = resp.Models.ToList()
            };
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            return GutschriftBezugStand.NichtEingerichtet;
        }
    }

    public async Task<GutschriftBezugStand> FuerRechnungAsync(
        int rechnungId, string? rechnungsnr, CancellationToken ct = default)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        // Normalised once, so the filter value matches the form that ErsetzenAsync stores.
        var nr = GutschriftBezugErkennung.Norm(rechnungsnr);
        try
        {
            // Je eigene Datei und Vorgangs-Nummer; `or` kennt der Provider nicht.
            var nachDatei = await _db.Client
                .From<GutschriftBezugZeile>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("rechnung_id", Operator.Equals, rechnungId)
                .Order("id", Ordering.Ascending)
                .Get(ct);
            var zeilen = nachDatei.Models.ToList();
            // The lookup by number runs only if normalisation left a non-empty string.
            if (nr.Length > 0)
            {
                var nachNr = await _db.Client
                    .From<GutschriftBezugZeile>()
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("rechnungsnr", Operator.Equals, nr)
                    .Order("id", Ordering.Ascending)
                    .Get(ct);
                // A row found by number is added only if it has no RechnungId and its Id is not
                // already present. Example: rows 3 and 7 come from the file query, and the number
                // query returns 7 and 9 without RechnungId; the result is 3, 7, 9.
                zeilen.AddRange(nachNr.Models.Where(z =>
                    !z.RechnungId.HasValue && zeilen.All(v => v.Id != z.Id)));
            }
            return new GutschriftBezugStand
            {
                Eingerichtet = true,
                Zeilen = zeilen.OrderBy(z => z.Id).ToList()
            };
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            return GutschriftBezugStand.NichtEingerichtet;
        }
    }

    /// <summary>
    /// Deletes every row of this credit note for the firma and then inserts the given rows. An
    /// empty list only clears them.
    /// </summary>
    public async Task ErsetzenAsync(
        int gutschriftId, IReadOnlyList<GutschriftBezugZeile> zeilen, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(zeilen);
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            await _db.Client
                .From<GutschriftBezugZeile>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("gutschrift_id", Operator.Equals, gutschriftId)
                .Delete(cancellationToken: ct);
            if (zeilen.Count == 0)
            {
                return;
            }
            // Only these fields are copied. Id is left to the server, Rechnungsnr is normalised,
            // and a blank Quelle becomes "text".
            var neu = zeilen.Select(z => new GutschriftBezugZeile
            {
                FirmaId = firma,
                GutschriftId = gutschriftId,
                RechnungId = z.RechnungId,
                Rechnungsnr = GutschriftBezugErkennung.Norm(z.Rechnungsnr),
                Betrag = z.Betrag,
                Quelle = string.IsNullOrWhiteSpace(z.Quelle) ? "text" : z.Quelle,
                ErstelltVon = Benutzer
            }).ToList();
            // Representation makes the server return the inserted rows with their ids. A null
            // response becomes an empty list, so nothing is written back.
            var gespeichert = (await _db.Client
                .From<GutschriftBezugZeile>()
                .Insert(neu, new QueryOptions { Returning = QueryOptions.ReturnType.Representation }, ct))
                ?.Models ?? new List<GutschriftBezugZeile>();
            // IDs in die Eingabezeilen zurückspielen, damit der Aufrufer sie
            // referenzieren kann, ohne zu reloaden.
            for (var i = 0; i < zeilen.Count && i < gespeichert.Count; i++)
            {
                // Pairs input and returned rows by position and stops at the shorter list.
                zeilen[i].Id = gespeichert[i].Id;
                zeilen[i].FirmaId = firma;
                zeilen[i].GutschriftId = gutschriftId;
            }
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            throw new GutschriftBezugNichtEingerichtetException(ex);
        }
    }

    public async Task<IReadOnlyList<GutschriftBezugKandidat>> KandidatenAsync(
        IReadOnlyCollection<string> rechnungsnummern, CancellationToken ct = default)
    {
        // Normalises the numbers, drops empty ones, removes ordinal duplicates and keeps at most
        // 100. Cast to object suits the In filter. With nothing left, the method returns before
        // any server call.
        var nummern = (rechnungsnummern ?? Array.Empty<string>())
            .Select(GutschriftBezugErkennung.Norm)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(100)
            .Cast<object>()
            .ToList();
        if (nummern.Count == 0)
        {
            return Array.Empty<GutschriftBezugKandidat>();
        }
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        // Reads only the five columns the candidate needs. Errors here are not caught.
        var resp = await _db.Client
            .From<BelegModel>()
            .Select("id,externeRechnungsNr,zahlungsempfaengerName,rechnungsdatum,brutto")
            .Filter("firma_id", Operator.Equals, firma)
            .Filter("externeRechnungsNr", Operator.In, nummern)
            .Get(ct);
        return resp.Models
            .Select(b => new GutschriftBezugKandidat(
                b.Id, b.ExterneRechnungsNr, b.ZahlungsempfaengerName,
                b.Rechnungsdatum, b.Brutto))
            .ToList();
    }
}
