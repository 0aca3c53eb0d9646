/*
 * Reads and writes calendar appointments, categories, per-user settings and appointment
 * participants through the Supabase Postgrest client held by the injected database object. Every
 * read, soft delete and removal filters on the session's company id. Inserts stamp that id and a
 * UTC creation time onto the passed model before sending it. Appointment times get a local
 * DateTime kind before writing, and range reads compare in local time after fetching. Participant
 * sync builds on the single-appointment read, remove and add methods, so it inherits their company
 * filter.
 */
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database;

public class KalenderRepositorySupabase : IKalenderRepository
{
    /// <summary>
    /// Source of the Postgrest client and of the session's company and user. The properties below
    /// read it on each access, so session changes show up on the next call.
    /// </summary>
    private readonly DatabaseSupabase _db;

    public KalenderRepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Falls back to 0 when no company model is loaded, and queries then filter on Firma_Id == 0
    /// instead of failing.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    // User_Id der eingeloggten Session - wird als Standard beim INSERT gesetzt,
    // falls der aufrufende Code noch keinen Wert mitschickt (DB-NOT-NULL!).
    private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

    // Summer-Time-Falle: Postgrest serialisiert DateTime-Kind Unspecified als "Z"-Suffix.
    // Synthetische Values normalisieren (Local).
    private static DateTime EnsureLocalKind(DateTime dt)
    {
        // Utc and Local values pass through unchanged. Only Unspecified is relabeled, keeping the
        // clock value, e.g. 14:00 Unspecified becomes 14:00 Local.
        if (dt.Kind == DateTimeKind.Unspecified)
        {
            return DateTime.SpecifyKind(dt, DateTimeKind.Local);
        }
        return dt;
    }

    // ── TERMINE ──

    public async Task<List<KalenderTermin>> GetTermineByRangeAsync(DateTime von, DateTime bis)
    {
        // Kein Server-Filter auf StartZeit: DB-Werte sind UTC, Argumente Local.
        // In-Memory-Vergleich im Lokalzeit-Raum (Kantenfall ±2h am Rand akzeptiert).
        var firma = FirmaId;
        var response = await _db.Client
            .From<KalenderTermin>()
            .Where(x => x.Firma_Id == firma)
            .Where(x => x.Geloescht == false)
            .Order(x => x.StartZeit, Ordering.Ascending)
            .Get();

        // Overlap test with an exclusive upper bound and an inclusive lower bound. For von 10:00
        // and bis 12:00, an appointment 11:30–13:00 matches, 08:00–10:00 matches because its end
        // equals von, and 12:00–13:00 does not because its start is not before bis. FindAll keeps
        // the server's ascending start order.
        return response.Models.FindAll(x => x.StartZeit.ToLocalTime() < bis && x.EndeZeit.ToLocalTime() >= von);
    }

    public async Task<KalenderTermin?> GetTerminByIdAsync(int id)
    {
        var firma = FirmaId;
        var response = await _db.Client
            .From<KalenderTermin>()
            .Where(x => x.Id == id)
            .Where(x => x.Firma_Id == firma)
            .Get();

        // Null when the id does not exist or belongs to another company, since both filters apply
        // together.
        return response.Models.Count > 0 ? response.Models[0] : null;
    }

    public async Task<KalenderTermin> AddTerminAsync(KalenderTermin termin)
    {
        // The company is always overwritten with the session's, while an explicit User_Id from the
        // caller is kept.
        termin.Firma_Id = FirmaId;
        if (termin.User_Id == Guid.Empty)
        {
            termin.User_Id = UserId;
        }
        termin.StartZeit = EnsureLocalKind(termin.StartZeit);
        termin.EndeZeit = EnsureLocalKind(termin.EndeZeit);
        termin.ErstelltAm = DateTime.UtcNow;
        termin.GeaendertAm = DateTime.UtcNow;

        var response = await _db.Client
            .From<KalenderTermin>()
            .Insert(termin);

        // Takes the first row of the insert response as the stored result.
        return response.Models[0];
    }

    public async Task<KalenderTermin> UpdateTerminAsync(KalenderTermin termin)
    {
        if (termin.User_Id == Guid.Empty)
        {
            // Defensive: ein Update ohne User_Id wuerde die Zeile verwaisen.
            throw new InvalidOperationException("KalenderTermin.User_Id fehlt — Update wuerde den Besitzer ueberschreiben.");
        }
        termin.StartZeit = EnsureLocalKind(termin.StartZeit);
        termin.EndeZeit = EnsureLocalKind(termin.EndeZeit);
        // Only the change time is restamped; creation time and company stay as they are on the
        // passed model.
        termin.GeaendertAm = DateTime.UtcNow;

        var response = await _db.Client
            .From<KalenderTermin>()
            .Update(termin);

        return response.Models[0];
    }

    public async Task SoftDeleteTerminAsync(int id)
    {
        var firma = FirmaId;
        // Marks the row deleted instead of removing it. GetTermineByRangeAsync skips it
        // afterwards, while GetTerminByIdAsync, which has no Geloescht filter, still returns it.
        await _db.Client
            .From<KalenderTermin>()
            .Where(x => x.Id == id)
            .Where(x => x.Firma_Id == firma)
            .Set(x => x.Geloescht, true)
            .Set(x => x.GeaendertAm, DateTime.UtcNow)
            .Update();
    }

    // ── KATEGORIEN ──

    public async Task<List<KalenderKategorie>> GetKategorienAsync()
    {
        var firma = FirmaId;
        var response = await _db.Client
            .From<KalenderKategorie>()
            .Where(x => x.Firma_Id == firma)
            .Where(x => x.Aktiv == true)
            .Get();

        // Sorted in memory by Sortierung, with ties broken by Name; inactive categories are
        // already excluded by the server filter.
        return response.Models.OrderBy(k => k.Sortierung).ThenBy(k => k.Name).ToList();
    }

    public async Task<KalenderKategorie> AddKategorieAsync(KalenderKategorie kategorie)
    {
        kategorie.Firma_Id = FirmaId;
        kategorie.ErstelltAm = DateTime.UtcNow;
        kategorie.GeaendertAm = DateTime.UtcNow;

        var response = await _db.Client
            .From<KalenderKategorie>()
            .Insert(kategorie);

        return response.Models[0];
    }

    // ── USER-EINSTELLUNGEN ──

    public async Task<KalenderBenutzerEinstellung?> GetEinstellungAsync(Guid userId)
    {
        var firma = FirmaId;
        var response = await _db.Client
            .From<KalenderBenutzerEinstellung>()
            .Where(x => x.Firma_Id == firma)
            .Where(x => x.User_Id == userId)
            .Get();

        return response.Models.Count > 0 ? response.Models[0] : null;
    }

    public async Task<KalenderBenutzerEinstellung> SaveEinstellungAsync(KalenderBenutzerEinstellung einstellung)
    {
        if (einstellung.User_Id == Guid.Empty)
        {
            throw new InvalidOperationException("KalenderBenutzerEinstellung.User_Id fehlt.");
        }
        einstellung.GeaendertAm = DateTime.UtcNow;

        // Id 0 marks a setting not yet stored, so it is inserted with company and creation time;
        // any other Id updates the existing row.
        if (einstellung.Id == 0)
        {
            einstellung.Firma_Id = FirmaId;
            einstellung.ErstelltAm = DateTime.UtcNow;
            var insertResponse = await _db.Client
                .From<KalenderBenutzerEinstellung>()
                .Insert(einstellung);
            return insertResponse.Models[0];
        }

        var updateResponse = await _db.Client
            .From<KalenderBenutzerEinstellung>()
            .Update(einstellung);

        return updateResponse.Models[0];
    }

    // ── TERMINTEILNEHMER ──

    public async Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerAsync(int terminId)
    {
        var firma = FirmaId;
        var response = await _db.Client
            .From<KalenderTerminTeilnehmer>()
            .Where(x => x.Firma_Id == firma)
            .Where(x => x.TerminId == terminId)
            .Get();

        return response.Models;
    }

    public async Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerFuerTermineAsync(List<int> terminIds)
    {
        // Null or empty input returns an empty list without sending any request.
        if (terminIds == null || terminIds.Count == 0)
        {
            return new List<KalenderTerminTeilnehmer>();
        }
        // Pragmatik: per-termin abfragen — verhindert PostgREST-IN-Operator-Drama und haelt
        // Code lean. Sobald viele Termine + Teilnehmer pro Termin gehalten werden, waere
        // Batched-Query oder RPC sinnvoller. Bis dahin reicht N+1.
        var ergebnisse = await Task.WhenAll(terminIds.Select(id => GetTeilnehmerAsync(id)));
        // The per-appointment queries run concurrently, and WhenAll keeps the order of terminIds,
        // so participants come grouped per appointment in that order; a repeated id yields its
        // participants twice.
        return ergebnisse.SelectMany(r => r).ToList();
    }

    public async Task<KalenderTerminTeilnehmer> AddTeilnehmerAsync(KalenderTerminTeilnehmer teilnehmer)
    {
        teilnehmer.Firma_Id = FirmaId;
        teilnehmer.ErstelltAm = DateTime.UtcNow;

        var response = await _db.Client
            .From<KalenderTerminTeilnehmer>()
            .Insert(teilnehmer);

        return response.Models[0];
    }

    public async Task RemoveTeilnehmerAsync(int id)
    {
        var firma = FirmaId;
        await _db.Client
            .From<KalenderTerminTeilnehmer>()
            .Where(x => x.Id == id)
            .Where(x => x.Firma_Id == firma)
            .Delete();
    }

    public async Task SetTeilnehmerAsync(int terminId, IReadOnlyList<Guid> userIds)
    {
        var existing = await GetTeilnehmerAsync(terminId);
        // ToDictionary throws if two existing rows for this appointment share a User_Id.
        var existingByUser = existing.ToDictionary(t => t.User_Id);

        // Entfernen: vorhandene Teilnehmer, die nicht mehr in der Liste sind
        var zuEntfernen = existing.Where(t => !userIds.Contains(t.User_Id)).ToList();
        // Removals run before additions, each awaited one at a time. E.g. existing {A, B} with
        // userIds [B, C, C] removes A, keeps B and adds C once.
        foreach (var t in zuEntfernen)
        {
            await RemoveTeilnehmerAsync(t.Id);
        }

        // Hinzufuegen: User-IDs, fuer die noch kein Teilnehmer-Eintrag vorhanden ist
        // Duplicates in userIds are collapsed first, because existingByUser is not updated inside
        // this loop.
        foreach (var userId in userIds.Distinct())
        {
            if (!existingByUser.ContainsKey(userId))
            {
                // New participants start as Eingeladen; AddTeilnehmerAsync fills in company and
                // creation time.
                await AddTeilnehmerAsync(new KalenderTerminTeilnehmer
                {
                    TerminId = terminId,
                    User_Id = userId,
                    Status = TeilnehmerStatus.Eingeladen,
                });
            }
        }
    }
}
