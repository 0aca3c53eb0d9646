using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Atomare Finalisierung einer Schlussrechnung.
/// <para>
/// <b>Warum atomar:</b> <c>IstSchlussrechnungVorhanden</c> war bisher eine reine
/// Leseprüfung — zwei Schlussrechnungen gegen dasselbe Angebot waren belegt möglich.
/// Dieser Dienst nimmt eine Anwendungssperre pro Basis-
/// beleg und prüft Schlussrechnung/Abschlag gegen den <i>ungecachten</i> Linkbestand
/// in derselben Transaktion, die auch den Beleg und den Link schreibt.
/// </para>
/// </summary>
public static class AbrechnungsFinalisierungsDienst
{
    private const string TblLinks = "dbo.dokument_links";

    /// <summary>
    /// Legt den fertig kalkulierten Schlussbeleg samt Link atomar an.
    /// </summary>
    /// <param name="erwarteteAbschlagIds">
    /// Die Abschlag-IDs, die der Aufrufer vor der Kalkulation geprüft hat; <c>null</c>
    /// heißt „keine vorgeschaltete Prüfung vorhanden", der Abgleich der Abschläge
    /// entfällt dann.
    /// </param>
    public static async Task<AbrechnungsFinalisierungsErgebnis> FinalisiereAsync(
        SqlDokumenteRepository dokumente,
        SqlDokumentLinksRepository links,
        int firmaId,
        Guid? userId,
        int basisDokumentId,
        Dokument beleg,
        string linkType,
        string abschlagLinkType,
        string schlussLinkType,
        IReadOnlyCollection<int>? erwarteteAbschlagIds,
        Func<int, string?>? planJsonFuer)
    {
        if (dokumente == null) throw new ArgumentNullException(nameof(dokumente));
        if (links == null) throw new ArgumentNullException(nameof(links));
        if (beleg == null) throw new ArgumentNullException(nameof(beleg));
        if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
        if (basisDokumentId <= 0) throw new ArgumentOutOfRangeException(nameof(basisDokumentId));

        using var con = dokumente.ErzeugeVerbindung();
        SqlTransaction? tx = null;
        try
        {
            await con.OpenAsync();
            // An early return before the commit leaves the transaction uncommitted, and disposing
            // it in finally rolls it back, which also releases the transaction-owned app lock.
            tx = (SqlTransaction)await con.BeginTransactionAsync();

            // Die Sperre deckt Prüfung UND Insert des Belegs ab — beides in derselben
            // Transaktion, damit kein Zweiter zwischen Check und Link einfädelt.
            if (!await NimmSperreAsync(con, tx, firmaId, basisDokumentId))
            {
                // The lock waits at most 5000 ms; after that the caller gets a conflict result
                // instead of an exception.
                return new AbrechnungsFinalisierungsErgebnis(AbrechnungsFinalisierungsArt.Sperrkonflikt);
            }

            // Prüfen gegen den LIVE-Bestand in derselben Transaktion.
            var vorhandeneSR = await WirksameBelegeAsync(con, tx, firmaId, basisDokumentId, schlussLinkType);
            // Any effective closing invoice blocks finalization, and the first one by ascending ID
            // is reported.
            if (vorhandeneSR.Count > 0)
            {
                return new AbrechnungsFinalisierungsErgebnis(
                    AbrechnungsFinalisierungsArt.SchlussrechnungVorhanden,
                    vorhandenerBeleg: null,
                    vorhandeneSchlussNr: vorhandeneSR[0].Nr);
            }
            if (erwarteteAbschlagIds != null)
            {
                var jetztAR = (await WirksameBelegeAsync(con, tx, firmaId, basisDokumentId, abschlagLinkType))
                    .Select(b => b.Id).ToHashSet();
                // The comparison is set-based, so order and duplicates in the caller's list are
                // ignored; one added or cancelled partial invoice is enough to reject the run.
                if (!jetztAR.SetEquals(erwarteteAbschlagIds))
                    return new AbrechnungsFinalisierungsErgebnis(AbrechnungsFinalisierungsArt.StandGeaendert);
            }

            // Beleg + Link atomar.
            var gespeichert = await dokumente.AddDokumentInTransactionAsync(beleg, con, tx);
            await links.AddLinkInTransactionAsync(firmaId, gespeichert.ID, basisDokumentId, linkType,
                userId, con, tx);

            // PlanJson NACH dem Insert beschreiben (braucht die Beleg-ID).
            var planJson = planJsonFuer?.Invoke(gespeichert.ID);
            if (!string.IsNullOrWhiteSpace(planJson))
            {
                // The plan is written to the base document, not the new invoice; it only needs the
                // new invoice ID in order to build the JSON.
                await SchreibePlanAsync(con, tx, firmaId, basisDokumentId, planJson);
            }

            // Everything before this line is one unit, so the invoice, the link and the plan are
            // either all stored or none of them.
            await tx.CommitAsync();

            // Nach genau hergestelltem Verbindungsstand fortschreiben. Die Abrechnung
            // ist bereits festgeschrieben; Statistikfehler dürfen das nicht zum Scheitern bringen.
            try { await dokumente.SyncStatistikNachFinalisierungAsync(gespeichert); }
            catch { /* Workflow-Fortschreibung ist reparierbar und darf den Beleg nicht verlieren. */ }

            return new AbrechnungsFinalisierungsErgebnis(AbrechnungsFinalisierungsArt.Finalisiert, gespeichert);
        }
        finally
        {
            tx?.Dispose();
        }
    }

    /// <summary>
    /// Anwendungssperre pro Basisbeleg, transaktionsgebunden. Ressource enthält
    /// Firma UND Basis, weil Sperren mandantenintern geführt werden.
    /// </summary>
    private static async Task<bool> NimmSperreAsync(SqlConnection con, SqlTransaction tx, int firmaId, int basisId)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            DECLARE @r INT;
            EXEC @r = sp_getapplock
                @Resource = @res, @LockMode = 'Exclusive',
                @LockOwner = 'Transaction', @LockTimeout = 5000;
            SELECT @r;
            """;
        // Both firm and base document go into the resource name, for example "OO:AbrFin:7:1234"
        // for firm 7 and document 1234, so finalizations of different documents do not block each
        // other.
        cmd.Parameters.AddWithValue("@res", string.Create(CultureInfo.InvariantCulture,
            $"OO:AbrFin:{firmaId}:{basisId}"));
        var ergebnis = await cmd.ExecuteScalarAsync();
        // >= 0 = Sperre erhalten (0 = sofort, 1 = nach Warten), < 0 = Fehler/Timeout.
        return Convert.ToInt32(ergebnis) >= 0;
    }

    /// <summary>
    /// Wirksame Folgebelege eines Basisbelegs je Linkart — LIVE aus der Links-Tabelle,
    /// mit UPDLOCK/HOLDLOCK auf der Links-Tabelle gegen Phantominserts in der
    /// Prüf-Schreib-Lücke. Rückgabe trägt Beleg-ID und Belegnummer.
    /// </summary>
    private static async Task<List<(int Id, int Nr)>> WirksameBelegeAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, int basisId, string linkType)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // Drafts and cancelled documents do not count, and status values are compared with
        // surrounding whitespace trimmed and NULL treated as empty.
        cmd.CommandText = $"""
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
        cmd.Parameters.AddWithValue("@firma", firmaId);
        cmd.Parameters.AddWithValue("@basis", basisId);
        cmd.Parameters.AddWithValue("@typ", linkType);
        var liste = new List<(int, int)>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add((r.GetInt32(0), r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1), System.Globalization.CultureInfo.InvariantCulture)));
        return liste;
    }

    private static async Task SchreibePlanAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, int basisId, string planJson)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            UPDATE dbo.Dokumente
            SET AbschlagsPlan = @plan, Aenderungsdatum = SYSDATETIME()
            WHERE ID = @id AND firma_id = @firma;
            """;
        cmd.Parameters.AddWithValue("@plan", planJson);
        cmd.Parameters.AddWithValue("@id", basisId);
        cmd.Parameters.AddWithValue("@firma", firmaId);
        await cmd.ExecuteNonQueryAsync();
    }
}
