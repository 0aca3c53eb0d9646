using System.Text.Json;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Kontenplan;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Die Gegenpartei-Sichten des Kontenplans gegen die Serverfunktionen:
/// die Ergänzung der Sammelkonten, die
/// zusammengefasste Personenliste über alle Seiten und die bebuchten Konten
/// des Jahres. Der Server liefert JSON (`jsonb`); was nicht eingespielt ist,
/// besagt `KontenplanNichtEingerichtetException` – die Flächen sind ohne den
/// Plan inert.
/// </summary>
public sealed class SupabaseKontenplanRepository : IKontenplanRepository
{
    private readonly DatabaseSupabase _db;

    public SupabaseKontenplanRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<KontenplanErgaenzung> ErgaenzenAsync(
        CancellationToken ct = default)
    {
        var json = await RufeAsync("kontenplan_personenkonten_ergaenzen",
            new Dictionary<string, object>
            {
                ["p_firma_id"] = (long)_db.GetFirmaIdOrThrow()
            }, ct);
        return KontenplanJson.Ergaenzung(json);
    }

    public async Task<KontenplanPersonenSeite> PersonenSeiteAsync(
        KontenplanKontoart? art, string? suche, int? jahr, bool nurBebucht,
        int offset, int limit, CancellationToken ct = default)
    {
        var json = await RufeAsync("kontenplan_personen_seite",
            (Dictionary<string, object>)KontenplanJson.SeiteArgumente(
                _db.GetFirmaIdOrThrow(), art, suche, jahr, nurBebucht, offset, limit),
            ct);
        return KontenplanJson.Seite(json);
    }

    public async Task<IReadOnlySet<string>> BebuchtAsync(
        int jahr, CancellationToken ct = default)
    {
        var json = await RufeAsync("kontenplan_bebucht",
            new Dictionary<string, object>
            {
                ["p_firma_id"] = (long)_db.GetFirmaIdOrThrow(),
                ["p_jahr"] = jahr
            }, ct);
        return KontenplanJson.Bebucht(json);
    }

    private async Task<string?> RufeAsync(
        string funktion, Dictionary<string, object> argumente, CancellationToken ct)
    {
        await _db.EnsureSessionValidAsync(cancellationToken: ct);
        // Cancellation is only checked before the call. Rpc receives no token, so a running call
        // is not cancelled.
        ct.ThrowIfCancellationRequested();
        try
        {
            var response = await _db.Client.Rpc(funktion, argumente);
            // A null response yields null content, which is passed on to the KontenplanJson
            // parsers as it is.
            return response?.Content;
        }
        catch (Exception ex) when (SupabaseAenderungsprotokollRepository.IstMigrationFehlt(ex))
        {
            // Funktion oder Spalte fehlt noch: eigene Ausnahme, der Aufrufer bleibt inert.
            throw new KontenplanNichtEingerichtetException(ex);
        }
    }
}
