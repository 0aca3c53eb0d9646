/*
 * Reads, creates, updates and deletes BelegKonditionsBaustein rows through the Postgrest client of
 * the given DatabaseSupabase, running each query inside its WithAutoRetryAsync wrapper. Reads are
 * scoped to the current firm and one document type. Writes stamp the current firm onto the object,
 * and inserts also stamp the user. VorlagenAnlegenWennLeerAsync uses LadeAlleAsync and
 * AnlegenAsync to seed standard templates into an empty library.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Supabase-Variante des <see cref="IBelegKonditionenRepository"/>.
/// </summary>
public sealed class SupabaseBelegKonditionenRepository : IBelegKonditionenRepository
{
    private readonly DatabaseSupabase _db;

    public SupabaseBelegKonditionenRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Falls back to 0 when no firm model is loaded, so queries then filter on firm id 0.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;
    private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

    public Task<List<BelegKonditionsBaustein>> LadeAlleAsync(DokumentArt art) => LadeAsync(art, nurAktive: false);

    public Task<List<BelegKonditionsBaustein>> LadeAktiveAsync(DokumentArt art) => LadeAsync(art, nurAktive: true);

    private Task<List<BelegKonditionsBaustein>> LadeAsync(DokumentArt art, bool nurAktive)
    {
        return _db.WithAutoRetryAsync(async () =>
        {
            // Copied to locals so the filter expression compares against plain values instead of
            // property reads and an enum cast.
            var firmaId = FirmaId;
            var artWert = (int)art;

            var resp = await _db.Client.From<BelegKonditionsBaustein>()
                .Where(x => x.FirmaID == firmaId && x.DokumentArt == artWert)
                .Get();

            var bausteine = resp.Models ?? new List<BelegKonditionsBaustein>();
            // Active filtering happens here, after the server query. Sorting is by Reihenfolge,
            // then Titel ignoring case, so (1,"beta"), (1,"Alpha"), (0,"zeta") come out as zeta,
            // Alpha, beta.
            return bausteine
                .Where(m => !nurAktive || m.Aktiv)
                .OrderBy(m => m.Reihenfolge)
                .ThenBy(m => m.Titel, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        });
    }

    public Task<BelegKonditionsBaustein> AnlegenAsync(BelegKonditionsBaustein baustein)
    {
        return _db.WithAutoRetryAsync(async () =>
        {
            if (baustein is null) throw new ArgumentNullException(nameof(baustein));

            // Overwrites fields on the caller's object. The row the server returns is preferred,
            // and the input is used only if none comes back.
            baustein.FirmaID = FirmaId;
            baustein.User_Id = UserId;

            var resp = await _db.Client.From<BelegKonditionsBaustein>().Insert(baustein);
            return resp.Model ?? baustein;
        });
    }

    public Task<BelegKonditionsBaustein> AktualisierenAsync(BelegKonditionsBaustein baustein)
    {
        return _db.WithAutoRetryAsync(async () =>
        {
            if (baustein is null) throw new ArgumentNullException(nameof(baustein));

            // Only the firm is restamped on update, and the row is matched by ID alone.
            baustein.FirmaID = FirmaId;
            var id = baustein.ID;

            var resp = await _db.Client.From<BelegKonditionsBaustein>()
                .Where(x => x.ID == id)
                .Update(baustein);

            return resp.Model ?? baustein;
        });
    }

    public Task LoeschenAsync(int id)
    {
        return _db.WithAutoRetryAsync(async () =>
        {
            await _db.Client.From<BelegKonditionsBaustein>()
                .Where(x => x.ID == id)
                .Delete();
        });
    }

    public async Task<int> VorlagenAnlegenWennLeerAsync(DokumentArt art)
    {
        // Einmalig: Bibliothek leer -> Standardvorlagen anlegen.
        if ((await LadeAlleAsync(art)).Count > 0)
        {
            return 0;
        }

        var vorlagen = StandardKonditionsBausteine.Fuer(art);
        if (vorlagen.Count == 0)
        {
            return 0;
        }

        foreach (var vorlage in vorlagen)
        {
            // Kopie keeps the stamping in AnlegenAsync off the objects Fuer returned, and the
            // inserts run one after another.
            await AnlegenAsync(vorlage.Kopie());
        }

        return vorlagen.Count;
    }
}
