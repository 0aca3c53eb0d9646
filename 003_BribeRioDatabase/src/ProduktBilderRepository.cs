/*
 * Reads and writes ProduktBild rows through the Supabase Postgrest client held by a shared
 * DatabaseSupabase, and scopes most queries to the current FirmenModel.Id. Every method except
 * SaveOrderAsync given null first awaits EnsureSessionValidAsync before it touches the client. The
 * two read methods swallow any exception and return an empty collection, while add, update and
 * delete let exceptions propagate. AddOrUpdateRangeAsync removes incoming images that share a
 * photo key and renumbers the rest. It then asks ProduktBildImportAbgleich for a plan against the
 * stored rows, updates or inserts each image, and re-reads the article's images sorted by SortNr.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace BribeRio.Database;

public class ProduktBilderRepository : IProduktBilderRepositry
{
    /// <summary>
    /// FirmenModel and Session are read from this holder at each call, so both must be set before
    /// any method that uses them runs.
    /// </summary>
    private readonly DatabaseSupabase databaseSupabase;

    public ProduktBilderRepository(DatabaseSupabase databaseSupabase)
    {
        this.databaseSupabase = databaseSupabase;
    }

    public async Task<ObservableCollection<ProduktBild>> GetByArtikelIdAsync(int artikelId)
    {
        try
        {
            // A failed session check or query ends in the catch below, so callers see the same
            // empty result as for an article with no images.
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<ProduktBild>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Where(x => x.ArtikelId == artikelId)
                .Order("SortNr", Ordering.Ascending)
                .Get();
            return new ObservableCollection<ProduktBild>(response.Models);
        }
        catch (Exception)
        {
            return new ObservableCollection<ProduktBild>();
        }
    }

    public async Task<ObservableCollection<ProduktBild>> GetAllAsync()
    {
        try
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<ProduktBild>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("created_at", Ordering.Descending)
                .Get();
            return new ObservableCollection<ProduktBild>(response.Models);
        }
        catch (Exception)
        {
            return new ObservableCollection<ProduktBild>();
        }
    }

    public async Task<ProduktBild> AddAsync(ProduktBild item)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        await databaseSupabase.EnsureSessionValidAsync();
        // A caller's timestamp is kept unless it is default, in which case the current UTC time is
        // stored.
        item.CreatedAt = item.CreatedAt == default ? DateTime.UtcNow : item.CreatedAt;
        // Any FirmaId set by the caller is overwritten, so the inserted row belongs to the current
        // firm.
        item.FirmaId = databaseSupabase.FirmenModel.Id;

        // User_Id is set only when the session user id parses as a Guid; otherwise the value
        // already on the item is sent.
        if (databaseSupabase.Session?.User?.Id != null && Guid.TryParse(databaseSupabase.Session.User.Id, out var uid))
        {
            item.User_Id = uid;
        }

        var response = await databaseSupabase.Client.From<ProduktBild>().Insert(item);
        return response.Model;
    }

    public async Task<bool> UpdateAsync(ProduktBild item)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        await databaseSupabase.EnsureSessionValidAsync();
        item.FirmaId = databaseSupabase.FirmenModel.Id;
        var response = await databaseSupabase.Client.From<ProduktBild>()
            .Where(x => x.Id == item.Id)
            .Update(item);
        // Only status 200 gives true; any other status code returns false.
        return response.ResponseMessage.StatusCode == HttpStatusCode.OK;
    }

    public async Task<bool> DeleteAsync(ProduktBild item)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        // The filter is by Id alone, and the delete result is not inspected: true is returned
        // whenever the call completes without throwing.
        await databaseSupabase.Client.From<ProduktBild>()
            .Where(x => x.Id == item.Id)
            .Delete();
        return true;
    }

    public async Task<bool> DeleteByArtikelIdAsync(int artikelId)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        await databaseSupabase.Client.From<ProduktBild>()
            .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
            .Where(x => x.ArtikelId == artikelId)
            .Delete();
        return true;
    }

    public async Task<bool> SaveOrderAsync(int artikelId, ObservableCollection<ProduktBild> ordered)
    {
        // A null list returns false before the session is checked.
        if (ordered == null) return false;
        await databaseSupabase.EnsureSessionValidAsync();
        int i = 0;
        foreach (var img in ordered)
        {
            // Positions are zero-based in collection order, so three images get 0, 1 and 2. Each
            // image is its own update writing only SortNr, and with no catch an exception stops
            // the loop after earlier images are already saved.
            img.SortNr = i++;
            img.FirmaId = databaseSupabase.FirmenModel.Id;
            await databaseSupabase.Client.From<ProduktBild>()
                .Where(x => x.Id == img.Id)
                .Set(x => x.SortNr, img.SortNr)
                .Update();
        }
        return true;
    }

    /// <summary>
    /// Gleicht eingehende Bilder mit vorhandenen DB-Einträgen ab (gleicher Foto-Schlüssel) und integriert neue Dateien in die Sortierung.
    /// Ein vorhandener DB-Eintrag derselben logischen Datei wird aktualisiert statt doppelt angelegt.
    /// </summary>
    public async Task<ObservableCollection<ProduktBild>> AddOrUpdateRangeAsync(ObservableCollection<ProduktBild> produktBilder, int produktID)
    {
        if (produktBilder == null || produktBilder.Count == 0)
            return new ObservableCollection<ProduktBild>();

        await databaseSupabase.EnsureSessionValidAsync();
        int firma_id = databaseSupabase.FirmenModel.Id;
        Guid? uid = null;
        if (databaseSupabase.Session?.User?.Id != null && Guid.TryParse(databaseSupabase.Session.User.Id, out var sg))
            uid = sg;

        // Null items and items with a blank BildName are dropped. The rest are copied into new
        // objects, so the caller's instances are not changed, and a session user id replaces each
        // item's User_Id.
        var eingehend = produktBilder
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.BildName))
            .Select(x => new ProduktBild
            {
                FirmaId = firma_id,
                ArtikelId = produktID,
                BildName = x.BildName.Trim(),
                QuellBildName = x.QuellBildName ?? string.Empty,
                CreatedAt = x.CreatedAt == default ? DateTime.UtcNow : x.CreatedAt,
                User_Id = uid ?? x.User_Id,
                SortNr = x.SortNr,
            })
            .ToList();

        // A null Models result falls back to an empty list, so the plan always gets a list.
        var dbList = (await databaseSupabase.Client.From<ProduktBild>()
            .Where(x => x.FirmaId == firma_id)
            .Where(x => x.ArtikelId == produktID)
            .Get()).Models ?? new List<ProduktBild>();

        // Nur nach Foto-Schluessel gruppieren (ohne QuellBild), sonst landen Anzeige- und DB-Zeilen nicht im selben Trichter.
        var zusammengefuehrt = eingehend
            .GroupBy(x => ProduktBildFotoSchluessel.Berechne(x.BildName), StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();

        // Only the first item per key survives, in incoming order, and SortNr is renumbered over
        // the survivors. For example, four incoming images where two share a key get SortNr 0, 1
        // and 2, and any SortNr the caller sent is discarded.
        for (int i = 0; i < zusammengefuehrt.Count; i++)
            zusammengefuehrt[i].SortNr = i;

        var plan = ProduktBildImportAbgleich.Plane(dbList, zusammengefuehrt);
        // Each incoming object is mapped to its plan entry; if the plan lists the same object
        // twice, the later entry wins.
        var postenZuEingehend = new Dictionary<ProduktBild, ProduktBildAbgleichPosten>();
        foreach (var posten in plan.Posten)
            postenZuEingehend[posten.Eingehend] = posten;

        foreach (var img in zusammengefuehrt)
        {
            // Each image is tried on its own: a failed update or insert is dropped and the loop
            // moves on, so that image may be missing from the returned list.
            try
            {
                // Without a plan entry, entscheidung stays null and the item falls through to the
                // insert.
                postenZuEingehend.TryGetValue(img, out var entscheidung);
                if (entscheidung?.Art == ProduktBildAbgleichArt.Aktualisieren
                    && entscheidung.Vorhanden is { } dbImg)
                {
                    // The stored Id and CreatedAt are kept. QuellBildName comes from the stored
                    // row only when the incoming value is blank.
                    img.Id = dbImg.Id;
                    img.CreatedAt = dbImg.CreatedAt == default ? img.CreatedAt : dbImg.CreatedAt;
                    if (string.IsNullOrWhiteSpace(img.QuellBildName))
                        img.QuellBildName = dbImg.QuellBildName ?? string.Empty;
                    img.FirmaId = firma_id;
                    img.ArtikelId = produktID;
                    await databaseSupabase.Client.From<ProduktBild>()
                        .Where(x => x.Id == dbImg.Id)
                        .Update(img);
                    continue;
                }

                // Items the plan marks Ueberspringen are neither updated nor inserted.
                if (entscheidung?.Art == ProduktBildAbgleichArt.Ueberspringen)
                    continue;

                img.FirmaId = firma_id;
                img.ArtikelId = produktID;
                if (img.CreatedAt == default)
                    img.CreatedAt = DateTime.UtcNow;
                if (uid.HasValue)
                    img.User_Id = uid;

                await databaseSupabase.Client.From<ProduktBild>().Insert(img);
            }
            catch (Exception)
            {
                // Einzelnes Foto nicht abbrechen
            }
        }

        // Re-reading from the server makes the result show what was actually stored, including
        // stored rows that matched no incoming image.
        var sortiert = (await databaseSupabase.Client.From<ProduktBild>()
            .Where(x => x.FirmaId == firma_id)
            .Where(x => x.ArtikelId == produktID)
            .Order("SortNr", Ordering.Ascending)
            .Get()).Models;

        return new ObservableCollection<ProduktBild>(sortiert);
    }
}
