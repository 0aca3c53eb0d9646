/*
 * Reads and writes document automations and their runs through the shared Supabase client, tagging
 * rows with the firm id of the currently loaded firm model. Reads, inserts and updates use that
 * firm id, so calls made before a firm model is loaded work with firm id 0. Deleting an automation
 * removes its runs first. Adding a run reports a duplicate as false through DbUniqueViolation
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using Supabase.Postgrest.Exceptions;

namespace BribeRio.Database;

/// <summary>
/// Supabase-Implementierung des Repositories. Verwendet den geteilten
/// <see cref="DatabaseSupabase.Client"/> und ist reine Datenzugriffs-Schicht.
/// </summary>
public class DokumentAutomatisierungRepositorySupabase : IDokumentAutomatisierungRepository
{
    private readonly DatabaseSupabase _db;

    public DokumentAutomatisierungRepositorySupabase(DatabaseSupabase db)
    {
        // The field is never null after construction, but the firm model behind it is read again
        // on every call, so a firm switch takes effect immediately.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>Aktive Firmen-Id aus dem geladenen Firmen-Modell (0, wenn keines geladen ist).</summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    public async Task<List<DokumentAutomatisierung>> GetAutomatisierungenAsync()
    {
        // The firm id is read once into a local, so the filter expression captures a fixed int.
        var firmaId = FirmaId;
        var result = await _db.Client
            .From<DokumentAutomatisierung>()
            .Where(x => x.FirmaId == firmaId)
            .Order(x => x.NaechsteFaelligkeit, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return result.Models;
    }

    public async Task<DokumentAutomatisierung> AddAutomatisierungAsync(DokumentAutomatisierung automatisierung)
    {
        // Any firm id set by the caller is overwritten with the active firm's id.
        automatisierung.FirmaId = FirmaId;
        var result = await _db.Client
            .From<DokumentAutomatisierung>()
            .Insert(automatisierung);
        return result.Models[0];
    }

    public async Task UpdateAutomatisierungAsync(DokumentAutomatisierung automatisierung)
    {
        var id = automatisierung.Id;
        var firmaId = FirmaId;
        automatisierung.FirmaId = firmaId;
        // The firm id in the filter restricts the update to a row of the active firm, even if the
        // id belongs to another firm.
        await _db.Client
            .From<DokumentAutomatisierung>()
            .Where(x => x.Id == id && x.FirmaId == firmaId)
            .Update(automatisierung);
    }

    public async Task DeleteAutomatisierungAsync(int id)
    {
        // Abhaengige Lauf-Eintraege vorher entfernen.
        await _db.Client
            .From<DokumentAutomatisierungLauf>()
            .Where(x => x.AutomatisierungId == id)
            .Delete();

        await _db.Client
            .From<DokumentAutomatisierung>()
            .Where(x => x.Id == id)
            .Delete();
    }

    public async Task<List<DokumentAutomatisierungLauf>> GetLaeufeAsync(int? automatisierungId = null)
    {
        var firmaId = FirmaId;
        // The pattern unwraps the nullable id. With null, all runs of the firm come back, newest
        // due date first.
        if (automatisierungId is { } autoId)
        {
            var result = await _db.Client
                .From<DokumentAutomatisierungLauf>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.AutomatisierungId == autoId)
                .Order(x => x.FaelligAm, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();
            return result.Models;
        }
        else
        {
            var result = await _db.Client
                .From<DokumentAutomatisierungLauf>()
                .Where(x => x.FirmaId == firmaId)
                .Order(x => x.FaelligAm, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();
            return result.Models;
        }
    }

    /// <summary>Unique-Verletzung -> false (ruhig): ein doppelt angestossener Lauf ist kein
    /// unbehandelter Fehler.</summary>
    public async Task<bool> TryAddLaufAsync(DokumentAutomatisierungLauf lauf)
    {
        // The firm id is set before the insert, so a retried call sends the same firm id.
        lauf.FirmaId = FirmaId;
        try
        {
            await _db.Client
                .From<DokumentAutomatisierungLauf>()
                .Insert(lauf);
            return true;
        }
        catch (PostgrestException ex)
        when (DbUniqueViolation.IstPostgrest(ex.Message))
        {
            return false;
        }
    }
}
