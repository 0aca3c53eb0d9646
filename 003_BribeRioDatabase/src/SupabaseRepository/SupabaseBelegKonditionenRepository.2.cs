/*
 * Reads, inserts, updates and deletes condition blocks for one document type through the Supabase
 * client, with each call wrapped in the database's auto-retry helper. The company and user ids are
 * read from the shared DatabaseSupabase object at call time, falling back to 0 and an empty Guid
 * when no company or user is set. The seeding method builds on loading and inserting and adds
 * template copies only when the type has no blocks yet.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Bausteine-Zugriff gegen PostgREST über _db.Client.
/// Mandant/Autor werden aus dem aktuellen Kontext gesetzt.
/// </summary>
public sealed class SupabaseBelegKonditionenRepository : IBelegKonditionenRepository
{
    private readonly DatabaseSupabase _db;
    public SupabaseBelegKonditionenRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Evaluated on every access, so a company switch on _db takes effect on the next call.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;
    private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

    public Task<List<BelegKonditionsBaustein>> LadeAlleAsync(DokumentArt art)
        => LadeAsync(art, false);

    public Task<List<BelegKonditionsBaustein>> LadeAktiveAsync(DokumentArt art)
        => LadeAsync(art, true);

    private Task<List<BelegKonditionsBaustein>> LadeAsync(
        DokumentArt art, bool nurAktive)
        => _db.WithAutoRetryAsync(async () =>
        {
            // Values are copied into locals so the filter expression holds plain values, and the
            // enum is cast because the compared column is an int.
            var firmaId = FirmaId;
            var artWert = (int)art;
            var response = await _db.Client
                .From<BelegKonditionsBaustein>()
                .Where(x => x.FirmaID == firmaId && x.DokumentArt == artWert)
                .Get();
            // The inactive filter runs client-side, and a null Models list yields an empty list.
            // Example: with Reihenfolge 1 and titles "b" and "A", "A" sorts first because the
            // title comparison ignores case.
            return response.Models
                ?.Where(m => !nurAktive || m.Aktiv)
                .OrderBy(m => m.Reihenfolge)
                .ThenBy(m => m.Titel, StringComparer.CurrentCultureIgnoreCase)
                .ToList()
                ?? new List<BelegKonditionsBaustein>();
        });

    public Task<BelegKonditionsBaustein> AnlegenAsync(BelegKonditionsBaustein baustein)
        => _db.WithAutoRetryAsync(async () =>
        {
            if (baustein is null) throw new ArgumentNullException(nameof(baustein));
            // Overwrites whatever company and author the caller set, and mutates the passed
            // object.
            baustein.FirmaID = FirmaId;
            baustein.User_Id = UserId;
            var response = await _db.Client
                .From<BelegKonditionsBaustein>()
                .Insert(baustein);
            // Falls back to the passed object when the server returns no row.
            return response.Model ?? baustein;
        });

    public Task<BelegKonditionsBaustein> AktualisierenAsync(BelegKonditionsBaustein baustein)
        => _db.WithAutoRetryAsync(async () =>
        {
            if (baustein is null) throw new ArgumentNullException(nameof(baustein));
            // Only FirmaID is restamped, so User_Id keeps the value already on the object.
            baustein.FirmaID = FirmaId;
            var id = baustein.ID;
            var response = await _db.Client
                .From<BelegKonditionsBaustein>()
                .Where(x => x.ID == id)
                .Update(baustein);
            return response.Model ?? baustein;
        });

    public Task LoeschenAsync(int id)
        => _db.WithAutoRetryAsync(async () =>
        {
            await _db.Client
                .From<BelegKonditionsBaustein>()
                .Where(x => x.ID == id)
                .Delete();
        });

    /// <summary>
    /// Legt Standard-Bausteine für eine leere Dokumentart des aktuellen
    /// Mandanten an. Angelegt werden Kopien der statischen Vorlagenmodelle.
    /// </summary>
    public async Task<int> VorlagenAnlegenWennLeerAsync(DokumentArt art)
    {
        // Counts inactive blocks too, so any existing block stops the seeding and the method
        // returns 0.
        var vorhanden = await LadeAlleAsync(art);
        if (vorhanden.Count > 0) return 0;

        var vorlagen = StandardKonditionsBausteine.Fuer(art);
        if (vorlagen.Count == 0) return 0;
        // Each template is copied before insertion because AnlegenAsync writes FirmaID and User_Id
        // into its argument.
        foreach (var vorlage in vorlagen)
            await AnlegenAsync(vorlage.Kopie());
        return vorlagen.Count;
    }
}
