/*
 * Serves the team chat for the signed-in user within the current firm. Reads go through filtered
 * Postgrest queries on ChatNachricht limited to the Spalten list, while sending and fetching an
 * attachment go through the chat_senden and chat_anhang RPCs. Most public methods follow the same
 * order: take the current user id, return an empty or negative result when it is missing, ensure a
 * valid session, then resolve the firm id. Errors recognised by IstMigrationFehlt become
 * ChatStand.NichtEingerichtet, 0 or null for reads, and ChatNichtEingerichtetException for sending
 * and deleting. The static helpers build the RPC payload and parse its JSON answers.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.TeamChat;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Supabase-Team-Chat. Nachrichtenliste per Filterlesung (die Regel
/// <see cref="ChatRegeln"/> wird zusätzlich clientseitig geprüft), Senden und Anhänge über eigene RPCs.
/// </summary>
public sealed class SupabaseChatRepository : IChatRepository
{
    /// <summary>
    /// Names of the server functions called for sending a message and for loading an attachment's
    /// bytes.
    /// </summary>
    public const string RpcSenden = "chat_senden";
    public const string RpcAnhang = "chat_anhang";

    /// <summary>Spaltenauswahl (Anhangsdateien werden nie mitgeliefert).</summary>
    private const string Spalten =
        "id,firma_id,von_user_id,an_user_id,text,verweis_modul,verweis_id,verweis_titel," +
        "anhang_name,anhang_groesse,created_at,gelesen_am";

    /// <summary>Rückgabe mit Zeilen: ohne das liefert ein Update keine Zeilen zurück.</summary>
    private static readonly Supabase.Postgrest.QueryOptions MitAntwort =
        new() { Returning = Supabase.Postgrest.QueryOptions.ReturnType.Representation };

    private readonly DatabaseSupabase _db;

    public SupabaseChatRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Current user id, or Guid.Empty when no user-firm link is loaded; every method below reads it
    /// first.
    /// </summary>
    private Guid Ich => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

    public async Task<ChatStand> UnterhaltungAsync(Guid mit, int hoechstens = 100, CancellationToken ct = default)
    {
        var ich = Ich;
        // A missing own id, a missing partner or a chat with oneself yields an empty but set-up
        // ChatStand without any query.
        if (ich == Guid.Empty || mit == Guid.Empty || mit == ich)
        {
            return new ChatStand { Eingerichtet = true };
        }

        await _db.EnsureSessionValidAsync(false, ct);
        var firma = _db.GetFirmaIdOrThrow();

        try
        {
            // Beide Richtungen über zwei In-Filter; die Regel wird zusätzlich clientseitig geprüft.
            var beide = new List<object> { ich.ToString(), mit.ToString() };
            // Newest first by id. The limit is clamped to 1..500, so 0 gives 1 and 1000 gives 500,
            // and it applies before GehoertZu filters, so fewer rows than requested can come back.
            var resp = await _db.Client.From<ChatNachricht>()
                .Select(Spalten)
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("von_user_id", Operator.In, beide)
                .Filter("an_user_id", Operator.In, beide)
                .Order("id", Ordering.Descending)
                .Limit(Math.Clamp(hoechstens, 1, 500))
                .Get(ct);

            return new ChatStand
            {
                Eingerichtet = true,
                Zeilen = resp.Models.Where(n => ChatRegeln.GehoertZu(n, ich, mit)).ToList(),
            };
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            return ChatStand.NichtEingerichtet;
        }
    }

    public async Task<ChatStand> ZuletztAsync(int hoechstens = 300, CancellationToken ct = default)
    {
        var ich = Ich;
        if (ich == Guid.Empty)
        {
            return new ChatStand { Eingerichtet = true };
        }

        await _db.EnsureSessionValidAsync(false, ct);
        var firma = _db.GetFirmaIdOrThrow();

        try
        {
            // Messages the current user sent or received, across all partners, newest first, with
            // the limit clamped to 1..1000.
            var resp = await _db.Client.From<ChatNachricht>()
                .Select(Spalten)
                .Filter("firma_id", Operator.Equals, firma)
                .Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    new Supabase.Postgrest.QueryFilter("von_user_id", Operator.Equals, ich.ToString()),
                    new Supabase.Postgrest.QueryFilter("an_user_id", Operator.Equals, ich.ToString())
                })
                .Order("id", Ordering.Descending)
                .Limit(Math.Clamp(hoechstens, 1, 1000))
                .Get(ct);

            return new ChatStand { Eingerichtet = true, Zeilen = resp.Models.ToList() };
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            return ChatStand.NichtEingerichtet;
        }
    }

    public async Task<ChatStand> UngelesenAsync(int hoechstens = 500, CancellationToken ct = default)
    {
        var ich = Ich;
        if (ich == Guid.Empty)
        {
            return new ChatStand { Eingerichtet = true };
        }

        await _db.EnsureSessionValidAsync(false, ct);
        var firma = _db.GetFirmaIdOrThrow();

        try
        {
            // Only messages addressed to the current user that have no gelesen_am value;
            // Operator.Is with "null" makes this an IS NULL test.
            var resp = await _db.Client.From<ChatNachricht>()
                .Select(Spalten)
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("an_user_id", Operator.Equals, ich.ToString())
                .Filter("gelesen_am", Operator.Is, "null")
                .Order("id", Ordering.Descending)
                .Limit(Math.Clamp(hoechstens, 1, 1000))
                .Get(ct);

            return new ChatStand { Eingerichtet = true, Zeilen = resp.Models.ToList() };
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            return ChatStand.NichtEingerichtet;
        }
    }

    public async Task<ChatNachricht> SendenAsync(Guid an, string text, ChatVerweis verweis, ChatAnhangDaten anhang,
        CancellationToken ct = default)
    {
        var ich = Ich;
        // ChatAuftrag.Aus runs before the session check, and its result feeds both the RPC payload
        // and the returned message.
        var auftrag = ChatAuftrag.Aus(ich, an, text, verweis, anhang);

        await _db.EnsureSessionValidAsync(false, ct);
        var firma = _db.GetFirmaIdOrThrow();

        try
        {
            // The firm id travels inside the JSON payload under p_auftrag, and the answer is read
            // only for id and created_at.
            var antwort = await _db.Client.Rpc(RpcSenden, new { p_auftrag = BaueAuftrag(auftrag, firma) });
            var (id, zeitpunkt) = LiesErgebnis(antwort?.Content);
            // The returned message is assembled locally from the request plus the server's id and
            // time, so GelesenAm stays unset and AnhangGroesse is the byte length of the
            // attachment sent.
            return new ChatNachricht
            {
                Id = id,
                FirmaId = firma,
                VonUserId = ich,
                AnUserId = auftrag.An,
                Text = auftrag.Text,
                VerweisModul = auftrag.Verweis?.Modul,
                VerweisId = auftrag.Verweis?.Id,
                VerweisTitel = auftrag.Verweis?.Titel,
                AnhangName = auftrag.AnhangName,
                AnhangGroesse = auftrag.AnhangDaten?.Length,
                ErstelltAm = zeitpunkt,
            };
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            throw new ChatNichtEingerichtetException(ex);
        }
    }

    public async Task<int> GelesenAsync(Guid von, CancellationToken ct = default)
    {
        var ich = Ich;
        if (ich == Guid.Empty || von == Guid.Empty)
        {
            return 0;
        }

        await _db.EnsureSessionValidAsync(false, ct);
        var firma = _db.GetFirmaIdOrThrow();

        try
        {
            // Nur eigene ungelesene Nachrichten aus dieser Unterhaltung.
            var resp = await _db.Client.From<ChatNachricht>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("an_user_id", Operator.Equals, ich.ToString())
                .Filter("von_user_id", Operator.Equals, von.ToString())
                .Filter("gelesen_am", Operator.Is, "null")
                .Set(x => x.GelesenAm, DateTime.UtcNow)
                .Update(MitAntwort, ct);
            return resp.Models.Count;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            // A missing table counts as nothing marked read rather than as an error.
            return 0;
        }
    }

    public async Task<byte[]?> AnhangAsync(long nachrichtId, CancellationToken ct = default)
    {
        // Non-positive ids or no user skip the RPC. Unlike the other methods, no firm id is
        // resolved here.
        if (nachrichtId <= 0 || Ich == Guid.Empty)
        {
            return null;
        }

        await _db.EnsureSessionValidAsync(false, ct);

        try
        {
            var antwort = await _db.Client.Rpc(RpcAnhang, new { p_nachricht_id = nachrichtId });
            return LiesBytes(antwort?.Content);
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            return null;
        }
    }

    public async Task<bool> LoeschenAsync(long nachrichtId, CancellationToken ct = default)
    {
        var ich = Ich;
        if (ich == Guid.Empty || nachrichtId <= 0)
        {
            return false;
        }

        await _db.EnsureSessionValidAsync(false, ct);
        var firma = _db.GetFirmaIdOrThrow();

        try
        {
            // Eigentümerprüfung selbst (klärt auch "falsche Id").
            var eigene = await _db.Client.From<ChatNachricht>()
                .Select("id")
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("id", Operator.Equals, nachrichtId.ToString(CultureInfo.InvariantCulture))
                .Filter("von_user_id", Operator.Equals, ich.ToString())
                .Get(ct);
            if (eigene.Models.Count == 0)
            {
                return false;
            }

            await _db.Client.From<ChatNachricht>()
                .Filter("firma_id", Operator.Equals, firma)
                .Filter("id", Operator.Equals, nachrichtId.ToString(CultureInfo.InvariantCulture))
                .Filter("von_user_id", Operator.Equals, ich.ToString())
                .Delete(null, ct);
            // Returns true once the delete call completes; the number of deleted rows is not read.
            return true;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            throw new ChatNichtEingerichtetException(ex);
        }
    }

    /// <summary>
    /// Builds the chat_senden payload: firma_id as a number, the recipient id as a string, absent
    /// reference fields as JSON null, and attachment bytes as Base64, so bytes 1,2,3 become "AQID".
    /// </summary>
    public static JObject BaueAuftrag(ChatAuftrag auftrag, long firma)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        return new JObject
        {
            ["firma_id"] = firma,
            ["an_user_id"] = auftrag.An.ToString(),
            ["text"] = auftrag.Text,
            ["verweis_modul"] = auftrag.Verweis?.Modul,
            ["verweis_id"] = auftrag.Verweis is null ? null : new JValue(auftrag.Verweis.Id),
            ["verweis_titel"] = auftrag.Verweis?.Titel,
            ["anhang_name"] = auftrag.AnhangName,
            ["anhang_base64"] = auftrag.AnhangDaten is null ? null : Convert.ToBase64String(auftrag.AnhangDaten)
        };
    }

    /// <summary>Liest die Antwort von <c>chat_senden</c>: die neue Id und der Zeitpunkt.</summary>
    public static (long Id, DateTime ErstelltAm) LiesErgebnis(string? antwort)
    {
        if (string.IsNullOrWhiteSpace(antwort))
        {
            throw new InvalidOperationException("chat_senden ohne Antwort.");
        }
        var token = JToken.Parse(antwort);
        // Accepts either a bare object or a one-element array around it; arrays of any other
        // length stay unwrapped.
        if (token is JArray liste && liste.Count == 1)
        {
            token = liste[0];
        }
        var id = token.Value<long?>("id")
                 ?? throw new InvalidOperationException("chat_senden ohne Id.");
        // created_at may arrive already parsed as a JSON date or as text. Text is parsed with the
        // invariant culture and taken as UTC when it carries no offset, and a missing value makes
        // the parse fail.
        var zeit = token["created_at"]?.Type == JTokenType.Date
            ? token.Value<DateTime>("created_at")
            : DateTime.Parse(token.Value<string>("created_at") ?? "", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        // Local times are converted first and the kind is then forced to Utc, so an Unspecified
        // value is relabelled as UTC without shifting.
        return (id, DateTime.SpecifyKind(
            zeit.Kind == DateTimeKind.Local ? zeit.ToUniversalTime() : zeit, DateTimeKind.Utc));
    }

    /// <summary>
    /// Liest eine Anhangsantwort (<c>chat_anhang</c>) als Base64-Text und liefert die Bytes.
    /// Ein leerer oder JSON-null-Wert ergibt null.
    /// </summary>
    public static byte[]? LiesBytes(string? antwort)
    {
        if (string.IsNullOrWhiteSpace(antwort))
        {
            return null;
        }
        // Same unwrapping as in LiesErgebnis: a one-element array yields its single item.
        var token = JToken.Parse(antwort);
        if (token is JArray liste && liste.Count == 1)
        {
            token = liste[0];
        }
        if (token.Type == JTokenType.Null)
        {
            return null;
        }
        // Whitespace-only text also yields null. Any other string must be valid Base64, so "AQID"
        // decodes to bytes 1, 2, 3.
        var base64 = (string?)token;
        return string.IsNullOrWhiteSpace(base64) ? null : Convert.FromBase64String(base64);
    }
}
