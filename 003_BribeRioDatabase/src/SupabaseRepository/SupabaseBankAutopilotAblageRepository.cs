using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Speicherung des Bank-Autopiloten in <c>bank_autopilot_ablage</c> (Lesen,
/// Anlegen, Aendern mit Compare and Set).
/// </summary>
/// <remarks>
/// Geschrieben wird wie in allen Repositories ueber
/// <see cref="DatabaseSupabase.Client"/>.
/// </remarks>
public sealed class SupabaseBankAutopilotAblageRepository : IBankAutopilotAblageRepository
{
    /// <summary>Datenbankzugang. Die einzige Abhaengigkeit dieser Klasse.</summary>
    private readonly DatabaseSupabase _db;

    /// <summary>
    /// Nimmt den Datenbankzugang entgegen.
    /// </summary>
    /// <param name="db">Datenbankzugang. Nicht <c>null</c>.</param>
    /// <exception cref="ArgumentNullException">Wenn <paramref name="db"/> fehlt.</exception>
    public SupabaseBankAutopilotAblageRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Stellt fest, ob eine Fehlerkette zeigt, dass man nur die
    /// <i>Tabelle</i> <c>bank_autopilot_ablage</c> nicht findet.
    /// </summary>
    /// <remarks>
    /// Keine eigene Auslegung: dieselbe Pruefung wie
    /// <see cref="SupabaseLagerFotoRepository.IstFehlendesObjekt"/>.
    /// </remarks>
    /// <param name="ex">Die zu pruefende Fehlerkette.</param>
    /// <returns>
    /// <c>true</c>, wenn der Fehler ein fehlendes Datenbankobjekt meldet.
    /// </returns>
    internal static bool IstTabelleFehlt(Exception ex)
    {
        // The whole error chain is flattened to text before matching, so a missing-table message
        // in an inner exception is also found.
        return SupabaseLagerFotoRepository.IstFehlendesObjekt(
            InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));
    }

    /// <inheritdoc />
    public async Task<bool> IstBereitAsync(
        CancellationToken ct = default)
    {
        try
        {
            /* Minimale Probe: eine Zeile holen, nichts aendern. */
            int firmaId = _db.GetFirmaIdOrThrow();
            // Only errors recognised as a missing table give false. Every other failure is
            // rethrown, including a missing company from the session.
            await _db.WithAutoRetryAsync(() =>
                _db.Client.From<BankAutopilotAblageZeile>()
                    .Select("id")
                    .Filter("firma_id", Constants.Operator.Equals,
                        firmaId.ToString(
                            System.Globalization.CultureInfo.InvariantCulture))
                    .Limit(1)
                    .Get(ct),
                ct);
            return true;
        }
        catch (Exception ex) when (IstTabelleFehlt(ex))
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<BankAutopilotAblageDokument?> LadenAsync(
        int firmaId, Guid benutzerId, string art,
        CancellationToken ct = default)
    {
        PruefeAnmeldung(firmaId, benutzerId, art);
        // Two rows are enough to detect a duplicate key without reading further; the check below
        // relies on this limit being above one.
        List<BankAutopilotAblageZeile> zeilen = (await _db.WithAutoRetryAsync(() =>
            Gefiltert(firmaId, benutzerId, art)
                .Select("id,firma_id,benutzer_id,art,inhalt,version,geaendert_am,geaendert_von")
                .Limit(2)
                .Get(ct),
            ct)).Models;

        if (zeilen.Count == 0)
        {
            /* Fehlende Ablage, nicht kaputte. */
            return null;
        }

        if (zeilen.Count > 1)
        {
            /* Der von der Unique-Constraint geschuetzte Zustand faellt nicht still
               in einen unvollstaendigen Verlauf. */
            throw new InvalidOperationException(
                "Die Ablage enthaelt denselben Schluessel doppelt.");
        }

        BankAutopilotAblageZeile zeile = zeilen[0];
        // The filter should already guarantee these values. The check still refuses a row for
        // another company, user or kind instead of handing it out.
        if (zeile.FirmaId != firmaId
            || zeile.BenutzerId != benutzerId
            || !string.Equals(zeile.Art, art, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Die Ablage lieferte ein fremdes Dokument.");
        }

        // A null content is returned as an empty string, so callers never see null there.
        return new BankAutopilotAblageDokument(
            zeile.Inhalt ?? string.Empty,
            zeile.Version,
            /* Der Zeitpunkt wird als UTC gekennzeichnet. */
            DateTime.SpecifyKind(zeile.GeaendertAm, DateTimeKind.Utc),
            zeile.GeaendertVon);
    }

    /// <inheritdoc />
    public async Task<long?> SpeichernAsync(
        int firmaId, Guid benutzerId, string art, string inhalt,
        long erwarteteVersion, string von, CancellationToken ct = default)
    {
        PruefeAnmeldung(firmaId, benutzerId, art);
        /* Vor dem ersten Aufruf: ungueltige Werte verlassen die Anwendung
           nicht. */
        BankAutopilotAblageRegeln.PruefeSchreiben(inhalt, erwarteteVersion);

        /* Vor dem ersten Schreibaufruf, damit ein Token an der Grenze nicht
           mitten in einem Aufruf ablaeuft. */
        await _db.EnsureSessionValidAsync(false, ct);

        // An expected version of zero means the document does not exist yet, so the path creates
        // it with version 1. Any other value updates the row in place and sets expected plus one,
        // so expected 3 stores 4.
        if (erwarteteVersion == 0L)
        {
            try
            {
                ModeledResponse<BankAutopilotAblageZeile> angelegt =
                    await _db.Client.From<BankAutopilotAblageZeile>()
                        .Insert(new BankAutopilotAblageZeile
                        {
                            FirmaId = firmaId,
                            BenutzerId = benutzerId,
                            Art = art,
                            Inhalt = inhalt,
                            Version = 1L,
                            GeaendertVon =
                                BankAutopilotAblageRegeln.Von(von)
                        }, new QueryOptions { Returning =
                            QueryOptions.ReturnType.Representation }, ct);

                // With Representation returned, a successful insert answers with exactly the
                // inserted row.
                if (angelegt.Models.Count != 1)
                {
                    /* Ein Insert ohne eine einzige Zeile ist kein
                       Wettbewerbskonflikt, sondern ein seltsamer Zustand. */
                    throw new InvalidOperationException(
                        "Anlegen ohne Antwort.");
                }

                return angelegt.Models[0].Version;
            }
            catch (Exception ex) when (DbUniqueViolation.IstPostgrest(
                InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                /* Ein anderer Aufrufer hat die Zeile bereits angelegt. */
                return null;
            }
        }

        /* Vorhandene Zeile nur bei passender Version aktualisieren. */
        ModeledResponse<BankAutopilotAblageZeile> antwort = await Gefiltert(
                firmaId, benutzerId, art)
            .Filter("version", Constants.Operator.Equals,
                erwarteteVersion.ToString(
                    System.Globalization.CultureInfo.InvariantCulture))
            .Set(x => x.Inhalt, inhalt)
            .Set(x => x.Version, erwarteteVersion + 1L)
            .Set(x => x.GeaendertVon,
                BankAutopilotAblageRegeln.Von(von))
            /* Returning sorgt dafuer, dass die getroffene Zeile zurueckkommt
               und ein bestaetigtes Schreiben von einem blockierten zu
               unterscheiden ist. */
            .Update(new QueryOptions { Returning =
                QueryOptions.ReturnType.Representation }, ct);

        // Zero rows means the version no longer matched or the row is gone, and the caller gets
        // null. One row yields the new version. More than one cannot be treated as an ordinary
        // failure.
        switch (antwort.Models.Count)
        {
            case 0:
                /* Revisionskonflikt oder eine fremde Zeile im Filter – von
                   aussen nicht zu unterscheiden und nicht von Interesse. */
                return null;
            case 1:
                return antwort.Models[0].Version;
            default:
                /* firma_id, benutzer_id und art tragen eine Unique-Constraint;
                   kein Pfad kann diesen Zustand erzeugen, und der Aufrufer
                   darf ihn nicht still fuer einen gewoehnlichen Misserfolg
                   halten. */
                throw new InvalidOperationException(
                    "Compare-and-Set traf mehr als ein Dokument.");
        }
    }

    /// <summary>Die Ablagezeilen dieser Firma und dieses Benutzers.</summary>
    /// <param name="firmaId">Mandant.</param>
    /// <param name="benutzerId">Benutzer.</param>
    /// <param name="art">Dokumentart.</param>
    /// <returns>Der gefilterte Tabellenaufbau.</returns>
    private IPostgrestTable<BankAutopilotAblageZeile> Gefiltert(
        int firmaId, Guid benutzerId, string art)
    {
        // Invariant culture keeps the company id free of group separators. The "D" format writes
        // the Guid as 32 hex digits with hyphens.
        return _db.Client.From<BankAutopilotAblageZeile>()
            .Filter("firma_id", Constants.Operator.Equals,
                firmaId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture))
            .Filter("benutzer_id", Constants.Operator.Equals,
                benutzerId.ToString("D"))
            .Filter("art", Constants.Operator.Equals, art);
    }

    /// <summary>
    /// Stellt sicher, dass der Aufruf zur angemeldeten Firma gehoert.
    /// </summary>
    /// <remarks>
    /// Row Level Security sperrt auch ohne diese Pruefung, was die Anmeldung
    /// nicht darf – aber erst der Server und ohne dass der Aufruf als Fehler
    /// zu erkennen waere.
    /// </remarks>
    /// <exception cref="UnauthorizedAccessException">
    /// Wenn die Firma oder der Benutzer nicht zur Anmeldung passen.
    /// </exception>
    private void PruefeAnmeldung(int firmaId, Guid benutzerId, string art)
    {
        // Argument rules run before any session lookup, so invalid input fails before company and
        // user are compared.
        BankAutopilotAblageRegeln.Pruefe(firmaId, art);
        // The company is checked first, so a foreign company is reported even when the user would
        // also differ.
        if (_db.GetFirmaIdOrThrow() != firmaId)
        {
            throw new UnauthorizedAccessException(
                "Die Ablage gehoert zu einer anderen Firma als der "
                + "angemeldeten.");
        }

        if (benutzerId != Guid.Empty)
        {
            // A missing session, a missing user id or an id that is not a valid Guid fails the
            // check just like a different user.
            if (!Guid.TryParse(_db.Session?.User?.Id, out Guid angemeldet)
                || angemeldet != benutzerId)
            {
                throw new UnauthorizedAccessException(
                    "Die Ablage gehoert zu einem anderen Benutzer als dem "
                    + "angemeldeten.");
            }
        }
    }
}
