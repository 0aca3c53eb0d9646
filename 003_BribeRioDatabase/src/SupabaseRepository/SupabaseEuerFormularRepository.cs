/*
 * Reads and writes stored EÜR form records through the Supabase client, scoping every query and
 * write to the company of the current session. Firma resolves that company and throws when none is
 * chosen. GetListAsync pages through the company's rows, AddAsync inserts a fresh copy, and
 * UpdateAsync performs an optimistic update guarded by SpeicherVersion. Kopie builds each write
 * copy so that company and user come from the session rather than from the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Supabase-Wegstück des dauerhaften EÜR-Datensatzes. Die Firmen-Spalte wird nie
/// vom Aufrufer blind übernommen: sie wird in jeder Abfrage und Schreibanweisung
/// aus der Anmeldung erzwungen.
/// </summary>
public sealed class SupabaseEuerFormularRepository : IEuerFormularRepository
{
    private readonly DatabaseSupabase _db;

    /// <summary>Erzeugt das abgesicherte Wegstück aus der vorhandenen Datenbanksitzung.</summary>
    public SupabaseEuerFormularRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>Die ausgewählte Firma aus der Anmeldung bestimmen.</summary>
    private int Firma()
    {
        int? id = _db.FirmenModel?.Id;
        // A missing session company or an Id of zero or below counts as no company chosen.
        if (!id.HasValue || id.Value <= 0)
        {
            throw new InvalidOperationException("Bitte zuerst eine Firma auswählen.");
        }
        return _db.FirmenModel!.Id;
    }

    /// <summary>Alle EÜR-Arbeitsstände der ausgewählten Firma seitenweise lesen.</summary>
    public async Task<List<EuerFormularDatensatz>> GetListAsync()
    {
        // The company is resolved before EnsureSessionValidAsync, so a missing company fails
        // without touching the session.
        int firma = Firma();
        await _db.EnsureSessionValidAsync();
        var result = new List<EuerFormularDatensatz>();
        int start = 0;
        while (true)
        {
            // Fetches pages of 500 rows (0-499, then 500-999, and so on), newest year first and
            // then highest Id, which keeps the order stable across pages.
            var response = await _db.Client.From<EuerFormularDatensatz>()
                .Where(x => x.FirmaId == firma)
                .Order(x => x.Jahr, Supabase.Postgrest.Constants.Ordering.Descending)
                .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Descending)
                .Range(start, start + 499)
                .Get();
            result.AddRange(response.Models);
            // A short page ends the loop. If the total is an exact multiple of 500, one extra
            // empty page is read first; for example, 1000 rows are read as pages of 500, 500 and
            // 0.
            if (response.Models.Count < 500) return result;
            start += 500;
        }
    }

    /// <summary>Legt einen neuen Datensatz für die ausgewählte Firma an.</summary>
    public async Task<EuerFormularDatensatz> AddAsync(EuerFormularDatensatz stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        int firma = Firma();
        // Without a linked user, Guid.Empty is written as the user.
        Guid user = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
        await _db.EnsureSessionValidAsync();
        EuerFormularDatensatz entity = Kopie(stand, firma, user);
        // Id 0 and version 0 make the insert start a new record whatever the caller passed.
        entity.Id = 0;
        entity.SpeicherVersion = 0;
        entity.GeaendertAm = DateTime.UtcNow;
        var response = await _db.Client.From<EuerFormularDatensatz>().Insert(entity);
        // Only exactly one returned row counts as success.
        if (response.Models.Count != 1)
        {
            throw new InvalidOperationException("Der EÜR-Arbeitsstand konnte nicht eindeutig gespeichert werden.");
        }
        return response.Models[0];
    }

    /// <summary>Aktualisiert nur, wenn Id und Firma zur Anmeldung passen.</summary>
    public async Task UpdateAsync(EuerFormularDatensatz stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        int firma = Firma();
        // Rejects a record of another company before any request is sent.
        if (stand.FirmaId != firma)
        {
            throw new InvalidOperationException("Der EÜR-Arbeitsstand gehört zu einer anderen Firma.");
        }
        Guid user = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
        int erwartet = stand.SpeicherVersion;
        await _db.EnsureSessionValidAsync();
        EuerFormularDatensatz entity = Kopie(stand, firma, user);
        // checked makes a version of int.MaxValue throw OverflowException instead of wrapping.
        entity.SpeicherVersion = checked(erwartet + 1);
        entity.GeaendertAm = DateTime.UtcNow;
        // The row is matched only if Id, company, year, period and the version the caller read are
        // all unchanged; a concurrent save that raised the version leaves zero matching rows.
        var response = await _db.Client.From<EuerFormularDatensatz>()
            .Where(x => x.Id == stand.Id)
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Jahr == stand.Jahr)
            .Where(x => x.Von == entity.Von)
            .Where(x => x.Bis == entity.Bis)
            .Where(x => x.SpeicherVersion == erwartet)
            .Update(entity);
        if (response.Models.Count != 1)
        {
            throw new System.Data.DBConcurrencyException(
                "Der gespeicherte EÜR-Arbeitsstand wurde inzwischen geändert. Ihre Eingaben bleiben geöffnet; bitte die neue Fassung vergleichen.");
        }
        // The caller's object takes the new version only after success. For example, a record read
        // at version 3 is written as 4, and stand then holds 4 for the next update.
        stand.SpeicherVersion = response.Models[0].SpeicherVersion;
        stand.GeaendertAm = entity.GeaendertAm;
    }

    /// <summary>Überführt ein Datum eindeutig in den Datenbank-Zeittyp des Zeitraums.</summary>
    private static DateTime Kalenderdatum(DateTime datum) =>
        DateTime.SpecifyKind(datum.Date, DateTimeKind.Utc);

    /// <summary>Erstellt eine Kopie für das Schreiben mit festen Besitzfeldern (Firma und Benutzer).</summary>
    private static EuerFormularDatensatz Kopie(EuerFormularDatensatz s, int firma, Guid user) =>
        new()
        {
            Id = s.Id,
            FirmaId = firma,
            Jahr = s.Jahr,
            Von = Kalenderdatum(s.Von),
            Bis = Kalenderdatum(s.Bis),
            ErstelltAm = s.ErstelltAm,
            GeaendertAm = s.GeaendertAm,
            UserId = user,
            FormularStandJson = s.FormularStandJson,
            SpeicherVersion = s.SpeicherVersion
        };
}
