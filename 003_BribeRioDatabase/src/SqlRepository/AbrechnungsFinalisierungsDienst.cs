/*
 * Finalizes a billing document against a base document inside one SQL transaction. It first checks
 * that the caller's company and user still match the repository context, then takes an exclusive
 * application lock per company and base document. It rejects the attempt if a final invoice is
 * already linked, if the set of effective partial invoices differs from the expected one, or if
 * the stored plan no longer matches. Only then are the document, its link and an optional new plan
 * written and committed together. Each early return leaves the transaction uncommitted, so
 * disposal rolls it back and releases the transaction-owned lock.
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Art tells the outcome; Beleg is set only for Finalisiert, and KonfliktBelegNr only for
/// SchlussrechnungVorhanden.
/// </summary>
public sealed record AbrechnungsFinalisierungsErgebnis(
    AbrechnungsFinalisierungsArt Art,
    BribeRio.SharedModels.Dokument? Beleg,
    int? KonfliktBelegNr);

/// <summary>Abschlags- und Schlussrechnungen werden in einer Transaktion unter einer Anwendungssperre
/// (sp_getapplock mit 5 s Wartezeit) geprüft und gespeichert; vor dem Commit wird der Kontext erneut
/// geprüft.</summary>
public static class AbrechnungsFinalisierungsDienst
{
    private const string TblLinks = "dbo.dokument_links";

    /// <param name="firmaId">Der Mandant, für den die Sperre gilt; der Sperrname enthält ihn.</param>
    public static async Task<AbrechnungsFinalisierungsErgebnis> FinalisiereAsync(
        SqlDokumenteRepository dokumente,
        SqlDokumentLinksRepository links,
        int firmaId,
        Guid? userId,
        int basisDokumentId,
        BribeRio.SharedModels.Dokument beleg,
        string linkType,
        string abschlagLinkType,
        string schlussLinkType,
        IReadOnlyCollection<int>? erwarteteAbschlagIds,
        Func<int, string>? planJsonFuer,
        string? erwarteterPlanJson = null)
    {
        if (dokumente == null) throw new ArgumentNullException(nameof(dokumente));
        if (links == null) throw new ArgumentNullException(nameof(links));
        if (beleg == null) throw new ArgumentNullException(nameof(beleg));
        // A zero or negative company or base id fails here, before any connection is opened.
        if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
        if (basisDokumentId <= 0) throw new ArgumentOutOfRangeException(nameof(basisDokumentId));

        // The context read here is compared again just before the commit, so a change of company
        // or user during the work ends in an exception instead of a commit.
        var kontext = dokumente.AtomikKontext();
        // Die offene Verbindung gilt dem vom Aufrufer Geprüften: Firma und – so gegeben – Benutzer
        // dürfen sich bis zur Finalisierung nicht geändert haben.
        if (kontext.firma_id != firmaId || (userId != null && kontext.UserId != userId))
            throw new UnauthorizedAccessException(
                "Firma oder Benutzer hat sich vor der Finalisierung geändert.");

        using var con = dokumente.ErzeugeVerbindung();
        await con.OpenAsync();
        // The lock, the reads and the writes below all run in this one transaction, so every lock
        // they take is held until commit or rollback.
        using var tx = await con.BeginTransactionAsync();

        // Anwendungssperre je Firma und Basisbeleg.
        if (!await NimmSperreAsync(con, (SqlTransaction)tx, firmaId, basisDokumentId))
            return new AbrechnungsFinalisierungsErgebnis(
                AbrechnungsFinalisierungsArt.Sperrkonflikt, null, null);

        // Wirksamkeit über links.to_dokument_id; Nr nur für die Anzeige der Konfliktbelegnummer.
        // Eine vorhandene Schlussrechnung geht vor.
        var schluesse = await WirksameBelegeAsync(con, (SqlTransaction)tx, firmaId, basisDokumentId, schlussLinkType);
        // Rows come ordered by ID, so the reported conflict number belongs to the lowest-ID final
        // invoice; a NULL Nr shows as 0.
        if (schluesse.Count > 0)
            return new AbrechnungsFinalisierungsErgebnis(
                AbrechnungsFinalisierungsArt.SchlussrechnungVorhanden, null, schluesse[0].Nr);

        // A null expectation skips this check; an empty collection demands that no effective
        // partial invoice exists.
        if (erwarteteAbschlagIds != null)
        {
            var aktuell = (await WirksameBelegeAsync(con, (SqlTransaction)tx, firmaId, basisDokumentId,
                abschlagLinkType)).Select(b => b.Id).ToHashSet();
            // The comparison ignores order and duplicates: expected {5, 7} against current {5, 7,
            // 9} yields StandGeaendert, while expected {7, 5, 5} against {5, 7} passes.
            if (!aktuell.SetEquals(erwarteteAbschlagIds))
                return new AbrechnungsFinalisierungsErgebnis(
                    AbrechnungsFinalisierungsArt.StandGeaendert, null, null);
        }

        // Der gespeicherte Plan muss dem erwarteten Stand entsprechen; die Zeile bleibt dabei gesperrt.
        if (planJsonFuer != null)
        {
            // The plan check runs only when a plan function is given, so the same flag decides
            // both checking and writing the plan.
            await using var plan = con.CreateCommand();
            plan.Transaction = (SqlTransaction)tx;
            plan.CommandText =
                "SELECT AbschlagsPlan FROM dbo.Dokumente WITH(UPDLOCK,HOLDLOCK) WHERE id=@id AND firma_id=@firma";
            plan.Parameters.AddWithValue("id", basisDokumentId);
            plan.Parameters.AddWithValue("firma", firmaId);
            // A missing row or a NULL column is passed on as the text "null", so it is compared
            // like a JSON null.
            var o = await plan.ExecuteScalarAsync();
            if (!DokumentPlanMarkierung.Passt(o == null || o is DBNull ? "null" : o.ToString(),
                    erwarteterPlanJson))
                return new AbrechnungsFinalisierungsErgebnis(
                    AbrechnungsFinalisierungsArt.StandGeaendert, null, null);
        }

        BribeRio.SharedModels.Dokument gespeichert;
        // The insert uses the context read at the start, on the same connection and transaction as
        // the checks.
        gespeichert = await dokumente.AddDokumentInTransactionAsync(beleg, con, (SqlTransaction)tx, kontext);
        // Beleg, Verknüpfung und Plan werden mit einem Commit geschrieben.
        await links.AddLinkInTransactionAsync(firmaId, gespeichert.ID, basisDokumentId, linkType, userId,
            con, (SqlTransaction)tx);
        // The plan is built only after the insert, because it receives the new document's ID; a
        // null, empty or whitespace result leaves the stored plan unchanged.
        var neuerPlan = planJsonFuer?.Invoke(gespeichert.ID);
        if (!string.IsNullOrWhiteSpace(neuerPlan))
            await SchreibePlanAsync(con, (SqlTransaction)tx, firmaId, basisDokumentId, neuerPlan);

        var nachher = dokumente.AtomikKontext();
        // Unlike the first check, UserId is compared here even when the caller passed no userId.
        if (nachher.firma_id != kontext.firma_id || nachher.UserId != kontext.UserId)
            throw new UnauthorizedAccessException("Firma oder Benutzer hat sich während der Finalisierung geändert.");
        await tx.CommitAsync();
        // The statistics sync runs after the commit, and any exception from it is discarded, so
        // the finalization still counts as done.
        try { await dokumente.SyncStatistikNachFinalisierungAsync(gespeichert); }
        catch { }
        return new AbrechnungsFinalisierungsErgebnis(AbrechnungsFinalisierungsArt.Finalisiert, gespeichert, null);
    }

    /// <summary>
    /// Returns true when sp_getapplock grants the lock (result 0 or 1) and false on a negative
    /// result, such as a timeout after 5000 ms or a deadlock.
    /// </summary>
    private static async Task<bool> NimmSperreAsync(
        Microsoft.Data.SqlClient.SqlConnection con, Microsoft.Data.SqlClient.SqlTransaction tx,
        int firmaId, int basisId)
    {
        await using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
            DECLARE @r INT;
            EXEC @r = sp_getapplock
                @Resource = @res, @LockMode = 'Exclusive',
                @LockOwner = 'Transaction', @LockTimeout = 5000;
            SELECT @r;
            """;
        // The resource name joins company and base id formatted invariantly, e.g. company 3 and
        // base 41 give OO:AbrFin:3:41, so only finalizations for the same pair wait on each other.
        c.Parameters.AddWithValue("@res", string.Create(CultureInfo.InvariantCulture,
            $"OO:AbrFin:{firmaId}:{basisId}"));
        var sqlResult = Convert.ToInt32(await c.ExecuteScalarAsync());
        return sqlResult >= 0;
    }

    /// <summary>Liest die wirksamen – weder stornierten noch als Entwurf geführten – Belege, die über
    /// den Verknüpfungstyp am Basisbeleg der Firma hängen, und sperrt die Verknüpfungen.</summary>
    private static async Task<List<(int Id, int Nr)>> WirksameBelegeAsync(
        Microsoft.Data.SqlClient.SqlConnection con, Microsoft.Data.SqlClient.SqlTransaction tx,
        int firmaId, int basisId, string linkType)
    {
        await using var c = con.CreateCommand();
        c.Transaction = tx;
        // UPDLOCK with HOLDLOCK takes range locks on the matching links, so another transaction
        // cannot add a matching link before this one ends; a NULL status counts as empty and
        // therefore as effective.
        c.CommandText = """
SELECT d.ID, d.Nr
FROM dbo.dokument_links l WITH (UPDLOCK, HOLDLOCK)
JOIN dbo.Dokumente d ON d.ID = l.from_dokument_id AND d.firma_id = l.firma_id
WHERE l.firma_id = @firma
  AND l.to_dokument_id = @basis
  AND l.link_type = @typ
  AND ISNULL(d.Storniert, 0) = 0
  AND LTRIM(RTRIM(ISNULL(d.DokumentStatus, N''))) NOT IN (N'Storniert', N'Entwurf')
ORDER BY d.ID;
""";
        c.Parameters.AddWithValue("@firma", firmaId);
        c.Parameters.AddWithValue("@basis", basisId);
        c.Parameters.AddWithValue("@typ", linkType);
        var liste = new List<(int, int)>();
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add((r.GetInt32(0),
                r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture)));
        return liste;
    }

    /// <summary>
    /// Overwrites the base row's plan and stamps its change time; if the company does not match, no
    /// row is updated and no error is raised.
    /// </summary>
    private static async Task SchreibePlanAsync(Microsoft.Data.SqlClient.SqlConnection con,
        Microsoft.Data.SqlClient.SqlTransaction tx, int firmaId, int basisId, string planJson)
    {
        await using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "UPDATE dbo.Dokumente SET AbschlagsPlan = @plan, Aenderungsdatum = SYSDATETIME() WHERE ID = @id AND firma_id = @firma;";
        c.Parameters.AddWithValue("@plan", planJson);
        c.Parameters.AddWithValue("@id", basisId);
        c.Parameters.AddWithValue("@firma", firmaId);
        await c.ExecuteNonQueryAsync();
    }
}
