using System.Globalization;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.Einladungen;

/// <summary>
/// Einladungsdienst gegen Supabase. Die Funktionen werden über REST (<c>/rest/v1/rpc/...</c>) aufgerufen.
/// </summary>
public sealed class SupabaseEinladungsDienst : IEinladungsDienst
{
    private readonly DatabaseSupabase _db;

    public SupabaseEinladungsDienst(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Liefert die offenen Einladungen des Angemeldeten; <c>null</c>, wenn der Server die Funktion nicht kennt.
    /// </summary>
    public async Task<IReadOnlyList<OffeneEinladung>?> OffeneAsync()
    {
        await _db.EnsureSessionValidAsync();

        // Only an unknown function maps to null, so callers can tell a server without it from an
        // empty list. Every other failure reaches the caller.
        try
        {
            var antwort = await _db.Client.Rpc("einladungen_offen", null);
            return OffeneEinladung.AusAntwort(antwort?.Content);
        }
        catch (Exception ex) when (IstFunktionUnbekannt(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Ob der Angemeldete schon einer Firma angehört.
    /// </summary>
    public async Task<bool> HatMitgliedschaftAsync()
    {
        await _db.EnsureSessionValidAsync();

        // Without a signed-in user id there is nothing to filter on, so this throws rather than
        // reporting no membership.
        var kennung = _db.Session?.User?.Id
            ?? throw new InvalidOperationException("Keine angemeldete Kennung.");

        // Existence is all that matters, so one id column and one row suffice.
        var antwort = await _db.Client
            .From<BenutzerFirma>()
            .Select("id")
            .Filter("user_id", Operator.Equals, kennung)
            .Limit(1)
            .Get();

        return antwort.Models.Count > 0;
    }

    /// <summary>
    /// Nimmt eine Einladung an. Liefert die Nummer der Firma oder <c>null</c>.
    /// </summary>
    public async Task<int?> AnnehmenAsync(long firmenBenutzerId)
    {
        await _db.EnsureSessionValidAsync();

        var antwort = await _db.Client.Rpc(
            "einladung_annehmen",
            new Dictionary<string, object?> { ["p_firmen_benutzer_id"] = firmenBenutzerId });

        return FirmaAusAntwort(antwort?.Content, "einladung_annehmen");
    }

    /// <summary>
    /// Lehnt eine Einladung ab und liefert den Wahrheitswert, den die Funktion zurückgibt.
    /// </summary>
    public async Task<bool> AblehnenAsync(long firmenBenutzerId)
    {
        await _db.EnsureSessionValidAsync();

        var antwort = await _db.Client.Rpc(
            "einladung_ablehnen",
            new Dictionary<string, object?> { ["p_firmen_benutzer_id"] = firmenBenutzerId });

        // The body may arrive as a bare JSON boolean or quoted. An empty body, null or anything
        // else throws.
        var inhalt = (antwort?.Content ?? string.Empty).Trim().Trim('"');

        return inhalt switch
        {
            "true" => true,
            "false" => false,
            _ => throw new FormatException($"Unerwartete Antwort von einladung_ablehnen: {inhalt}"),
        };
    }

    /// <summary>
    /// Übernimmt die offene Einladung des Angemeldeten (<c>claim_pending_invite</c>) und liefert die Nummer der
    /// Firma oder <c>null</c>.
    /// </summary>
    public async Task<int?> UebernimmOhneRueckfrageAsync()
    {
        await _db.EnsureSessionValidAsync();

        var antwort = await _db.Client.Rpc("claim_pending_invite", null);
        return FirmaAusAntwort(antwort?.Content, "claim_pending_invite");
    }

    /// <summary>
    /// Liest die Firmennummer aus der Antwort einer Funktion. Eine leere Antwort oder <c>null</c> ergibt
    /// <c>null</c>; alles außer einer positiven Ganzzahl im Bereich von <see cref="int"/> ist ein Formatfehler.
    /// </summary>
    internal static int? FirmaAusAntwort(string? inhalt, string funktion)
    {
        // For example, "\"42\"" gives 42, while "null" and an empty body give null. "0", "-3" and
        // "3000000000" throw.
        var zeichen = (inhalt ?? string.Empty).Trim().Trim('"');

        if (zeichen.Length == 0 || zeichen.Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Parsing as long lets values beyond int still be rejected by the range check and reported
        // as a format error.
        if (long.TryParse(zeichen, NumberStyles.Integer, CultureInfo.InvariantCulture, out var firmaId)
            && firmaId is > 0 and <= int.MaxValue)
        {
            return (int)firmaId;
        }

        throw new FormatException($"Unerwartete Antwort von {funktion}: '{zeichen}'");
    }

    /// <summary>
    /// Ob Postgrest die Funktion nicht kennt.
    /// <list type="bullet">
    /// <item><description><b><c>PGRST202</c></b> und der Satz <b><c>"could not find the function"</c></b> benennen dieselbe Lage: die RPC-Funktion fehlt.</description></item>
    /// <item><description><b>Alle anderen</b> Ausnahmen muss der Aufrufer sehen.</description></item>
    /// </list>
    /// </summary>
    internal static bool IstFunktionUnbekannt(Exception ex)
    {
        // Both markers are looked for in the text Fehlertext returns. The code is matched exactly,
        // the sentence without regard to case.
        var tiefe = InventurKampagnenNichtVerfuegbarException.Fehlertext(ex);
        return tiefe.Contains("PGRST202", StringComparison.Ordinal)
            || tiefe.Contains("could not find the function", StringComparison.OrdinalIgnoreCase);
    }
}
