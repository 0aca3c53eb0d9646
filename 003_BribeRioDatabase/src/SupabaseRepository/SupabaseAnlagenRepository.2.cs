/*
 * Reads, inserts and updates fixed-asset rows through the Supabase Postgrest client, always scoped
 * to the company id held by the database object. Each public method awaits EnsureSessionValidAsync
 * first, outside its try block, so a session failure propagates while query failures become an
 * empty list, 0 or false. Reads pass their filters to LadeAlleAsync, which fetches pages of 500
 * rows ordered by id. Inserts build a fresh row with ZeileFuerInsert.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

public sealed class SupabaseAnlagenRepository(DatabaseSupabase db) : IAnlagenRepository
{
    private const int Seite = 500;
    private readonly DatabaseSupabase _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>
    /// Falls back to 0 when no company model is loaded, so queries then filter on firma_id 0.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    public async Task<List<Anlagegut>> GetAlleAsync()
    {
        await _db.EnsureSessionValidAsync();
        // Read once before the lambda so every page request uses the same company id.
        var firmaId = FirmaId;
        try
        {
            return await LadeAlleAsync(q => q
                .Filter("firma_id", Operator.Equals, firmaId));
        }
        catch (Exception)
        {
            return [];
        }
    }

    public async Task<List<Anlagegut>> GetZuBelegAsync(int quellBelegId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        try
        {
            return await LadeAlleAsync(q => q
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("quell_beleg_id", Operator.Equals, quellBelegId));
        }
        catch (Exception)
        {
            return [];
        }
    }

    public async Task<int> AnlegenAsync(Anlagegut gut)
    {
        if (gut is null)
        {
            return 0;
        }

        await _db.EnsureSessionValidAsync();
        // Overwrites the caller's object, so it carries the current company id after the call.
        gut.FirmaId = FirmaId;
        var verfasser = _db.CurrentBenutzerFirma?.User_Id;
        // A null or empty user Guid both end up as a null ErstelltVon.
        var insertData = ZeileFuerInsert(gut, verfasser is null || verfasser == Guid.Empty ? null : verfasser);
        try
        {
            var antwort = await _db.Client.From<Anlagegut>().Insert(insertData);
            var liste = antwort?.Models;
            // The new id comes from the first returned row; 0 signals either an exception or an
            // empty response.
            return liste is not null && liste.Count > 0 ? liste[0].Id : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public async Task<bool> AendernAsync(Anlagegut gut)
    {
        if (gut is null || gut.Id <= 0)
        {
            return false;
        }

        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        try
        {
            // Filtering on firma_id as well as id means a row of another company matches nothing,
            // and no returned rows yields false.
            var antwort = await _db.Client.From<Anlagegut>()
                .Filter("id", Operator.Equals, gut.Id)
                .Filter("firma_id", Operator.Equals, firmaId)
                .Set(x => x.Bezeichnung, gut.Bezeichnung ?? string.Empty)
                .Set(x => x.Beschreibung, gut.Beschreibung)
                .Set(x => x.Anschaffungsdatum, gut.Anschaffungsdatum.Date)
                .Set(x => x.InbetriebnahmeDatum, gut.InbetriebnahmeDatum?.Date)
                .Set(x => x.AnschaffungskostenNetto, gut.AnschaffungskostenNetto)
                .Set(x => x.NichtAbziehbareUst, gut.NichtAbziehbareUst)
                .Set(x => x.Bemessungsgrundlage, gut.Bemessungsgrundlage)
                .Set(x => x.Kategorie, gut.Kategorie)
                .Set(x => x.NutzungsdauerMonate, gut.NutzungsdauerMonate)
                .Set(x => x.Methode, gut.Methode)
                .Set(x => x.AfaBeginn, gut.AfaBeginn.Date)
                .Set(x => x.BetrieblicherAnteil, gut.BetrieblicherAnteil)
                .Set(x => x.AbgangDatum, gut.AbgangDatum?.Date)
                .Set(x => x.AbgangErloes, gut.AbgangErloes)
                .Set(x => x.QuellBelegId, gut.QuellBelegId)
                .Set(x => x.RegelVersion, gut.RegelVersion)
                .Update();
            var liste = antwort?.Models;
            return liste is not null && liste.Count > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reine Hilfsmethode: baut die einzufuegende Zeile aus einem Anlagegut.
    /// </summary>
    internal static Anlagegut ZeileFuerInsert(Anlagegut g, Guid? verfasser)
    {
        // Dates are cut to their date part and a null Bezeichnung becomes an empty string; the Id
        // is not copied, so the insert leaves it to the database.
        return new Anlagegut
        {
            FirmaId = g.FirmaId,
            Bezeichnung = g.Bezeichnung ?? string.Empty,
            Beschreibung = g.Beschreibung,
            Anschaffungsdatum = g.Anschaffungsdatum.Date,
            InbetriebnahmeDatum = g.InbetriebnahmeDatum?.Date,
            AnschaffungskostenNetto = g.AnschaffungskostenNetto,
            NichtAbziehbareUst = g.NichtAbziehbareUst,
            Bemessungsgrundlage = g.Bemessungsgrundlage,
            Kategorie = g.Kategorie,
            NutzungsdauerMonate = g.NutzungsdauerMonate,
            Methode = g.Methode,
            AfaBeginn = g.AfaBeginn.Date,
            BetrieblicherAnteil = g.BetrieblicherAnteil,
            AbgangDatum = g.AbgangDatum?.Date,
            AbgangErloes = g.AbgangErloes,
            QuellBelegId = g.QuellBelegId,
            RegelVersion = g.RegelVersion,
            ErstelltVon = verfasser
        };
    }

    private async Task<List<Anlagegut>> LadeAlleAsync(
        Func<Supabase.Postgrest.Interfaces.IPostgrestTable<Anlagegut>, Supabase.Postgrest.Interfaces.IPostgrestTable<Anlagegut>> aufbau)
    {
        var alle = new List<Anlagegut>();
        var ab = 0;
        while (true)
        {
            // Ordering by id keeps the page boundaries stable between requests.
            var seite = await aufbau(_db.Client.From<Anlagegut>())
                .Order("id", Ordering.Ascending)
                .Range(ab, ab + Seite - 1)
                .Get();
            var teil = seite.Models;
            var anzahl = teil.Count;
            // Only an empty page ends the loop, so 730 rows take three requests: 500, 230 and 0.
            if (anzahl == 0)
            {
                break;
            }
            alle.AddRange(teil);
            // Advancing by the actual row count rather than by Seite keeps offsets correct after a
            // short page.
            ab += anzahl;
        }
        return alle;
    }
}
