/*
 * Reads the memberships of the logged-in user and the companies behind them from the Supabase
 * client for the company selection. Each query first makes sure the session is valid, then takes
 * the user id from that session. Memberships are filtered by user_id and sorted by id. Companies
 * are fetched in a single In query and turned into display entries.
 */
using BribeRio.Database.Einladungen;

namespace BribeRio.Database.Firmenwahl;

/// <summary>
/// Die Mitgliedschaften und die Firmen hinter ihnen aus <see cref="DatabaseSupabase.Client">Client</see>
/// (<see cref="DatabaseSupabase">DatabaseSupabase</see>).
///
/// Gelesen werden alle Mitgliedschaften der angemeldeten Kennung, aktive wie inaktive, nach <c>id</c> geordnet.
/// </summary>
public sealed class SupabaseFirmenwahlDienst : IFirmenwahlDienst
{
    private readonly DatabaseSupabase _db;

    public SupabaseFirmenwahlDienst(DatabaseSupabase db) =>
        _db = db ?? throw new ArgumentNullException(nameof(db));

    public async Task<IReadOnlyList<SharedModels.BenutzerFirma>> MitgliedschaftenAsync()
    {
        await _db.EnsureSessionValidAsync();
        var kennung = Kennung();
        var antwort = await _db.Client.From<SharedModels.BenutzerFirma>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, kennung.ToString())
            .Order("id", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return antwort.Models;
    }

    public async Task<IReadOnlyList<FirmaAnzeige>> FirmenAsync(IReadOnlyCollection<int> firmaIds)
    {
        // A null or empty id list returns an empty list without checking the session or querying
        // the server.
        if (firmaIds == null || firmaIds.Count == 0) return Array.Empty<FirmaAnzeige>();
        await _db.EnsureSessionValidAsync();
        var kennung = Kennung();
        // Distinct removes repeated ids, so a list of 4, 4 and 7 queries only 4 and 7.
        var antwort = await _db.Client.From<SharedModels.Firma>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.In, firmaIds.Distinct().Select(id => (object)id).ToList())
            .Get();
        return antwort.Models.Select(firma => Anzeige(firma, kennung)).ToList();
    }

    // Die Firma gehört der Kennung, wenn sie sie in ihrem Feld User_Id trägt.
    internal static FirmaAnzeige Anzeige(SharedModels.Firma firma, Guid kennung) =>
        new(firma.Id, OffeneEinladung.Anzeigetext(firma.Name) ?? OffeneEinladung.Anzeigetext(firma.Text),
            OffeneEinladung.Anzeigetext(firma.Stadt),
            kennung != Guid.Empty && firma.User_Id == kennung);

    private Guid Kennung()
    {
        // No session, no user, or an id that is not a GUID all lead to the exception.
        if (!Guid.TryParse(_db.Session?.User?.Id, out var kennung))
            throw new InvalidOperationException("Keine angemeldete Kennung.");
        return kennung;
    }
}
