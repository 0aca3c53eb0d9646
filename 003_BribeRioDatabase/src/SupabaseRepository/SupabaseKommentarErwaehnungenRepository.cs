using System.Globalization;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Kommentare;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Erwähnungen gegen Supabase. Firma, Absender und Zeitstempel setzt der
/// Server; ist die Tabelle noch nicht angelegt, meldet der Dienst einen
/// leeren Stand, damit die Kommentare ohne Fehler nutzbar bleiben.
/// </summary>
public sealed class SupabaseKommentarErwaehnungenRepository : IKommentarErwaehnungenRepository
{
    /// <summary>Block je Filter für `in` und `upsert`.</summary>
    private const int Block = 100;

    private readonly DatabaseSupabase _db;

    public SupabaseKommentarErwaehnungenRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    private Guid Benutzer => _db.CurrentBenutzerFirma?.User_Id is { } u && u != Guid.Empty
        ? u : throw new InvalidOperationException("Kein angemeldeter Benutzer.");

    public async Task<ErwaehnungsStand> OffeneFuerMichAsync(
        int hoechstens = 50, CancellationToken ct = default)
    {
        // Without a signed-in user, reads return an empty set-up state instead of throwing like
        // Benutzer does.
        var ich = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
        if (ich == Guid.Empty)
        {
            return new ErwaehnungsStand { Eingerichtet = true };
        }
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        try
        {
            // Newest first, with id breaking ties on equal created_at. The limit is clamped to
            // 1..200, so 0 gives 1 and 500 gives 200.
            var resp = await _db.Client
                .From<KommentarErwaehnung>()
                // Sicht des Empfängers, nicht RLS-Mitgliedschaft.
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("user_id", Operator.Equals, ich.ToString())
                .Filter("erledigt_am", Operator.Is, "null")
                .Order("created_at", Ordering.Descending)
                .Order("id", Ordering.Descending)
                .Limit(Math.Clamp(hoechstens, 1, 200))
                .Get(ct);
            return new ErwaehnungsStand { Eingerichtet = true, Zeilen = resp.Models.ToList() };
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            return ErwaehnungsStand.NichtEingerichtet;
        }
    }

    public async Task<ErwaehnungsStand> ZuKommentarenAsync(
        IReadOnlyCollection<long> kommentarIds, CancellationToken ct = default)
    {
        // Null, non-positive and duplicate ids are dropped. Queries run in blocks of 100, so 250
        // ids make three requests.
        var ids = (kommentarIds ?? Array.Empty<long>()).Where(i => i > 0).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new ErwaehnungsStand { Eingerichtet = true };
        }
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        var zeilen = new List<KommentarErwaehnung>();
        try
        {
            foreach (var block in ids.Chunk(Block))
            {
                var resp = await _db.Client
                    .From<KommentarErwaehnung>()
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("kommentar_id", Operator.In, block.Select(x => (object)x).ToList())
                    .Order("id", Ordering.Ascending)
                    .Get(ct);
                zeilen.AddRange(resp.Models);
            }
            return new ErwaehnungsStand { Eingerichtet = true, Zeilen = zeilen };
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            return ErwaehnungsStand.NichtEingerichtet;
        }
    }

    public async Task<int> AbgleichenAsync(
        long kommentarId, KommentarOrt ort, string kommentarText,
        IReadOnlyCollection<Guid> erwaehnte, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ort);
        // Ids of zero or below are rejected before the session is checked.
        if (kommentarId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(kommentarId));
        }
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        // Throws before any request when no user is signed in, since every write records the
        // sender.
        var ich = Benutzer;
        try
        {
            // Bestand robust lesen statt `delete`+`upsert`: Upserts ins
            // PostgREST verlasen gern die Nutzlast, und
            // ein Lesefehler darf nie als „keine Erwähnung" stehen bleiben.
            var resp = await _db.Client
                .From<KommentarErwaehnung>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("kommentar_id", Operator.Equals, kommentarId.ToString(CultureInfo.InvariantCulture))
                .Get(ct);
            // The own user is filtered out, so nobody is mentioned by themselves. A null list
            // counts as no mentions.
            var abgleich = Erwaehnungsregeln.Abgleich(resp.Models,
                (erwaehnte ?? Array.Empty<Guid>()).Where(g => g != ich));
            // Wegfallende nur löschen, falls es welche gibt; nie Anlegen beim
            // Löschen über denselben Aufruf (PGRST105).
            if (abgleich.Entfernen.Count > 0)
            {
                // Only open mentions sent by the current user are deleted. Acknowledged ones and
                // those of other senders stay, even if Abgleich listed them.
                await _db.Client
                    .From<KommentarErwaehnung>()
                    .Filter("firma_id", Operator.Equals, firma)
                    .Filter("von_user_id", Operator.Equals, ich.ToString())
                    .Filter("erledigt_am", Operator.Is, "null")
                    .Filter("id", Operator.In, abgleich.Entfernen.Select(x => (object)x).ToList())
                    .Delete(cancellationToken: ct);
            }
            // Neue einzeln anlegen statt per `upsert` im Paket: ein Paket
            // verwirft sonst jeden bereits eingefügten Eintrag, wenn einer
            // doppelt ist. Das Einzel-`upsert` hatte im
            // Dialog dieselbe stille Wirkung: die
            // Rückgabe war in C# leer, die Tabelle blieb unberührt.
            var neu = 0;
            foreach (var u in abgleich.Neu)
            {
                var zeile = new KommentarErwaehnung
                {
                    FirmaId = firma,
                    KommentarId = kommentarId,
                    Modul = ort.Modul ?? "",
                    ObjektId = ort.ObjektId,
                    ObjektTitel = Erwaehnungsregeln.Titel(ort.Titel),
                    Auszug = Erwaehnungsregeln.Auszug(kommentarText),
                    UserId = u,
                    VonUserId = ich,
                };
                try
                {
                    await _db.Client.From<KommentarErwaehnung>().Insert(zeile, MitAntwort, ct);
                    // Only successful inserts are counted. Skipped duplicates are not, so the
                    // result is the number of new mentions.
                    neu++;
                }
                catch (Exception ex) when (IstDoppelt(ex))
                {
                    // Wäre schon vorhanden (Wettlauf oder der Bestand enthielt
                    // sie nicht): wird stillschweigend übergangen.
                }
            }
            return neu;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            // Unlike the reads, writes report a missing table as an exception.
            throw new ErwaehnungenNichtEingerichtetException(ex);
        }
    }

    public async Task<bool> ErledigtSetzenAsync(long id, bool erledigt, CancellationToken ct = default)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        var firma = _db.GetFirmaIdOrThrow();
        var ich = Benutzer;
        try
        {
            // Nur die eigene Verweisung ist quittierbar: die RLS-Richtlinie
            // prüft nur die Mitgliedschaft der Firma, ohne den Filter auf
            // `user_id` wäre eine fremde Zeile mitgegangen.
            var resp = await _db.Client
                .From<KommentarErwaehnung>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("id", Operator.Equals, id.ToString(CultureInfo.InvariantCulture))
                .Filter("user_id", Operator.Equals, ich.ToString())
                .Set(x => x.ErledigtAm, erledigt ? DateTime.UtcNow : null)
                .Update(MitAntwort, ct);
            // False when no row matched, for example an unknown id or one addressed to another
            // user. Passing erledigt false resets ErledigtAm to null.
            return resp.Models.Count > 0;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            throw new ErwaehnungenNichtEingerichtetException(ex);
        }
    }

    /// <summary>Doppelte Verweisung: der eindeutige Index auf (Kommentar, Empfänger).</summary>
    private static bool IstDoppelt(Exception ex)
        => ex.Message.Contains("23505", StringComparison.Ordinal)
           || ex.Message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With this option the changed rows come back in Models. The count check in
    /// ErledigtSetzenAsync depends on it.
    /// </summary>
    private static readonly QueryOptions MitAntwort = new()
    {
        Returning = QueryOptions.ReturnType.Representation
    };
}
