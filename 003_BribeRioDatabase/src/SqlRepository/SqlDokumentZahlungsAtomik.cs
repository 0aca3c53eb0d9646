/*
 * Reads a locked snapshot of one company's linked documents and their payment entries, and
 * fingerprints it with a SHA-256 hash. It then applies payment or document changes, or creates a
 * linked document, only if a fresh locked read yields the same fingerprint. The caller first gets
 * a DokumentZahlungsStand from LadeAsync and later passes it to VersucheBuchenAsync or
 * VersucheAnlegenAsync. Each of these opens its own connection and serializable transaction, and
 * each re-reads through LeseAsync. A version mismatch returns false or null instead of throwing.
 * The repository's company and user context is checked before the work and again just before
 * commit.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Tax;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
namespace BribeRio.Database.SqlRepository;
/// <summary>UPDLOCK/HOLDLOCK in serialisierbaren Transaktionen serialisiert parallele Schreiber.</summary>
public sealed class SqlDokumentZahlungsAtomik : IDokumentAnlageAtomik, IDokumentZahlungsAtomik
{
    /// <summary>
    /// One command builder serves every call on this instance; it builds insert and update plans on
    /// the connection and transaction it is given.
    /// </summary>
    private readonly SqlDokumenteRepository repository;private readonly SqlAutoCommandBuilder builder=new();
    public SqlDokumentZahlungsAtomik(SqlDokumenteRepository repository)=>this.repository=repository;

    public async Task<DokumentZahlungsStand> LadeAsync(int firmaId,IReadOnlyCollection<int> dokumentIds)
    {
        // Refuses to read when the repository's current company differs from the requested one.
        if(repository.AtomikKontext().firma_id!=firmaId)throw new UnauthorizedAccessException("Firma hat sich geändert.");
        using var con=repository.ErzeugeVerbindung();await con.OpenAsync();
        // The transaction exists only to take consistent locked reads. Committing releases the
        // locks, so the returned Version is only a fingerprint to compare later, not a held lock.
        using var tx=con.BeginTransaction(IsolationLevel.Serializable);
        var stand=await LeseAsync(con,tx,firmaId,dokumentIds);
        await tx.CommitAsync();return stand;
    }

    /// <summary>
    /// Returns false when the data changed since the snapshot was taken. It throws when a mutation
    /// or document falls outside the snapshot, or when a write does not affect exactly one row.
    /// </summary>
    public async Task<bool> VersucheBuchenAsync(DokumentZahlungsStand stand,Guid userId,IReadOnlyList<ZahlungsMutation> zahlungen,IReadOnlyList<Dokument>? dokumente=null)
    {
        if(userId==Guid.Empty)throw new ArgumentException("Benutzer fehlt.",nameof(userId));
        var kontext=repository.AtomikKontext();
        if(kontext.firma_id!=stand.FirmaId||kontext.UserId!=userId)throw new UnauthorizedAccessException("Firma oder Benutzer hat sich geändert.");
        using var con=repository.ErzeugeVerbindung();await con.OpenAsync();
        using var tx=con.BeginTransaction(IsolationLevel.Serializable);
        // Re-reading from the original start ids rebuilds the link closure and the hash under
        // locks. Any change to links, documents or payments in that closure gives a different
        // Version.
        var aktuell=await LeseAsync(con,tx,stand.FirmaId,stand.AusgangsDokumentIds);
        if(!string.Equals(aktuell.Version,stand.Version,StringComparison.Ordinal)){await tx.RollbackAsync();return false;}
        var erlaubteDokumente=aktuell.Dokumente.Select(d=>d.ID).ToHashSet();
        // Only positive BelegIds count; null or zero values never make a payment's EingangbuchId
        // allowed.
        var erlaubteBelege=aktuell.Dokumente.Where(d=>d.BelegId is > 0).Select(d=>d.BelegId!.Value).ToHashSet();
        var ctx=new SqlAutoCommandBuilder.SqlRepoContext(stand.FirmaId,userId);
        foreach(var mutation in zahlungen)
        {
            if(!Enum.IsDefined(mutation.Art))throw new ArgumentException("Unbekannte Zahlungsänderung.");
            var zahlung=mutation.Zahlung;
            // A payment needs a DokumentId inside the locked document set. An EingangbuchId above
            // zero must also be one of those documents' BelegIds, while zero or negative skips
            // that check.
            if(zahlung.DokumentId is null||!erlaubteDokumente.Contains(zahlung.DokumentId.Value)||(zahlung.EingangbuchId>0&&!erlaubteBelege.Contains(zahlung.EingangbuchId)))throw new InvalidOperationException("Zahlung liegt außerhalb des geschützten Belegstands.");
            // Company and user are overwritten from the checked context, so the incoming model
            // cannot write under another company.
            zahlung.FirmaId=stand.FirmaId;zahlung.UserId=userId;
            using var cmd=con.CreateCommand();cmd.Transaction=tx;
            if(mutation.Art==ZahlungsAenderung.Anlage)
            {
                var plan=await builder.BuildInsertAsync<ZahlungseingangModel>(con,"eingangbuch_Zahlungseingaenge",tx);
                cmd.CommandText=plan.Sql;plan.FillParams(cmd,zahlung,ctx);
                // The inserted id is written back into the model, so the ledger mirroring further
                // down sees the new id.
                zahlung.Id=Convert.ToInt32(await cmd.ExecuteScalarAsync());
                continue;
            }
            // Updates and deletes must target a payment in the locked snapshot; inserts skip this
            // because they have no id yet.
            if(!aktuell.Zahlungen.Any(a=>a.Id==zahlung.Id))throw new InvalidOperationException("Zahlung ist nicht im geschützten Stand.");
            if(mutation.Art==ZahlungsAenderung.Aenderung)
            {
                var plan=await builder.BuildUpdateAsync<ZahlungseingangModel>(con,"eingangbuch_Zahlungseingaenge","id","firma_id",tx);
                cmd.CommandText=plan.Sql;plan.FillParams(cmd,zahlung,ctx,zahlung.Id);
            }
            else
            {
                cmd.CommandText="DELETE FROM dbo.eingangbuch_Zahlungseingaenge WHERE id=@id AND firma_id=@firma";
                cmd.Parameters.AddWithValue("@id",zahlung.Id);cmd.Parameters.AddWithValue("@firma",stand.FirmaId);
            }
            // Any count other than one aborts. The exception leaves the transaction uncommitted,
            // and disposing it rolls back every earlier mutation.
            if(await cmd.ExecuteNonQueryAsync()!=1)throw new DBConcurrencyException("Zahlung wurde zwischenzeitlich geändert.");
        }

        foreach(var dokument in dokumente??Array.Empty<Dokument>())
        {
            if(dokument.FirmaID!=stand.FirmaId||!erlaubteDokumente.Contains(dokument.ID))throw new InvalidOperationException("Beleg liegt außerhalb des geschützten Stands.");
            // The membership check just above guarantees a matching locked row here.
            var original=aktuell.Dokumente.Single(d=>d.ID==dokument.ID);
            // The stored snapshots of the locked row and the incoming ones go through both guards
            // before any update is built. A guard exception therefore aborts the whole
            // transaction.
            CalculationSnapshotImmutabilityGuard.EnsureUnchanged(original.CalculationSnapshot,dokument.CalculationSnapshot);
            DocumentTaxSnapshotImmutabilityGuard.EnsureUnchangedJson(original.SteuerentscheidungSnapshotJson,dokument.SteuerentscheidungSnapshotJson);
            using var cmd=con.CreateCommand();cmd.Transaction=tx;
            var plan=await builder.BuildUpdateAsync<Dokument>(con,"Dokumente","id","firma_id",tx);
            cmd.CommandText=plan.Sql;plan.FillParams(cmd,dokument,ctx,dokument.ID);
            if(await cmd.ExecuteNonQueryAsync()!=1)throw new DBConcurrencyException("Beleg wurde zwischenzeitlich geändert.");
        }

        // The returned flag tells whether the ledger mirror was written inside this transaction;
        // if not, it is done after commit.
        var ledgerInTransaktion=await repository.SpiegleZahlungenInTransaktionAsync(zahlungen,con,tx);
        // Checked again right before commit, so a company or user switch during the awaits above
        // discards all writes.
        PruefeKontext(kontext);
        await tx.CommitAsync();
        // The fallback mirroring runs per mutation after commit, so a failure there does not undo
        // the committed payments.
        if(!ledgerInTransaktion)
        {
            foreach(var mutation in zahlungen)
                await repository.SpiegleZahlungsMutationNachCommitAsync(mutation);
        }
        // Statistics are synced after commit for every document passed in, outside the
        // transaction.
        foreach(var dokument in dokumente??Array.Empty<Dokument>())
            await repository.SyncStatistikNachFinalisierungAsync(dokument);
        return true;
    }

    /// <summary>
    /// Creation is idempotent per operationId: a repeated call with the same payload returns the
    /// document already stored, and null means the snapshot is stale.
    /// </summary>
    public async Task<Dokument?> VersucheAnlegenAsync(DokumentZahlungsStand stand,Guid userId,Dokument dokument,int quelleId,string linkTyp,Guid operationId,string? planJson=null,string? erwarteterPlanJson=null)
    {
        var ctx=repository.AtomikKontext();
        if(ctx.firma_id!=stand.FirmaId||ctx.UserId!=userId||userId==Guid.Empty)throw new UnauthorizedAccessException("Firma oder Benutzer hat sich geändert.");
        if(string.IsNullOrWhiteSpace(linkTyp)||operationId==Guid.Empty)throw new ArgumentException("Verknüpfung oder Speicheroperation fehlt.");
        var schluessel=new{dokument,quelleId,linkTyp,planJson,erwarteterPlanJson};
        // The hash covers the whole request, so reusing an operationId with different content is
        // detected below.
        var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(schluessel))));
        using var con=repository.ErzeugeVerbindung();await con.OpenAsync();
        using var tx=con.BeginTransaction(IsolationLevel.Serializable);
        using(var op=con.CreateCommand())
        {
            // UPDLOCK with HOLDLOCK also locks the key range when no row exists yet. Two
            // concurrent calls with the same operationId therefore serialize, and the second one
            // finds the first one's row.
            op.Transaction=tx;op.CommandText="SELECT dokument_id,payload_hash FROM dbo.dokument_anlage_operationen WITH(UPDLOCK,HOLDLOCK) WHERE firma_id=@f AND operation_id=@op AND user_id=@u";
            op.Parameters.AddWithValue("f",stand.FirmaId);op.Parameters.AddWithValue("op",operationId);op.Parameters.AddWithValue("u",userId);
            using var reader=await op.ExecuteReaderAsync();
            if(await reader.ReadAsync())
            {
                // The reader is closed before the next command runs on the same connection, since
                // an open reader blocks further commands unless multiple active result sets are
                // enabled.
                var neuId=reader.GetInt32(0);var bekannter=reader.GetString(1);reader.Close();
                if(hash!=bekannter)throw new InvalidOperationException("Die Speicheroperation wurde für einen anderen Beleg verwendet.");
                using var doc=con.CreateCommand();doc.Transaction=tx;doc.CommandText="SELECT * FROM dbo.Dokumente WHERE id=@id AND firma_id=@f";doc.Parameters.AddWithValue("id",neuId);doc.Parameters.AddWithValue("f",stand.FirmaId);
                using var zeile=await doc.ExecuteReaderAsync();
                if(!await zeile.ReadAsync())throw new DBConcurrencyException("Der bereits gespeicherte Beleg fehlt.");
                var gespeichert=SqlModelMapper.Map<Dokument>(zeile);await zeile.CloseAsync();
                // A replay returns the stored document without comparing Version, so retrying
                // succeeds even after the snapshot changed.
                PruefeKontext(ctx);await tx.CommitAsync();
                return gespeichert;
            }
        }

        var aktuell=await LeseAsync(con,tx,stand.FirmaId,stand.AusgangsDokumentIds);
        if(aktuell.Version!=stand.Version){await tx.RollbackAsync();return null;}
        // The source document must lie inside the locked link closure.
        if(!aktuell.Dokumente.Any(d=>d.ID==quelleId))throw new UnauthorizedAccessException("Quelle liegt außerhalb des geschützten Stands.");
        if(planJson!=null)
        {
            using var plan=con.CreateCommand();plan.Transaction=tx;plan.CommandText="SELECT AbschlagsPlan FROM dbo.Dokumente WITH(UPDLOCK,HOLDLOCK) WHERE id=@id AND firma_id=@firma";
            plan.Parameters.AddWithValue("id",quelleId);plan.Parameters.AddWithValue("firma",stand.FirmaId);
            var gefunden=await plan.ExecuteScalarAsync();
            // A missing or NULL plan is passed as the literal text "null" to the comparison with
            // the expected plan marker.
            if(!DokumentPlanMarkierung.Passt(gefunden is null||gefunden is DBNull?"null":gefunden.ToString(),erwarteterPlanJson))
                throw new DBConcurrencyException("Der Abschlagsplan wurde seit dem Laden geändert. Bitte neu laden.");
        }
        // The clone gets ID 0 and points back to the source. The ID read afterwards is the one
        // left on it by the insert.
        var neu=dokument.Clone();neu.ID=0;neu.ReferenzDokumentID=quelleId;
        await repository.AddDokumentInTransactionAsync(neu,con,tx,ctx);
        // The link is written on the same connection and transaction, so it commits or rolls back
        // together with the new document.
        await new SqlDokumentLinksRepository(repository.ErzeugeVerbindung,()=>stand.FirmaId,()=>userId).AddLinkInTransactionAsync(stand.FirmaId,neu.ID,quelleId,linkTyp,userId,con,tx);
        if(planJson!=null)
        {
            using var plan=con.CreateCommand();plan.Transaction=tx;plan.CommandText="UPDATE dbo.Dokumente SET AbschlagsPlan=@plan WHERE id=@id AND firma_id=@firma";
            // The plan is stored on the source document, with the new document's id put in through
            // Ersetze.
            plan.Parameters.AddWithValue("plan",DokumentPlanMarkierung.Ersetze(planJson,neu.ID));plan.Parameters.AddWithValue("id",quelleId);plan.Parameters.AddWithValue("firma",stand.FirmaId);
            if(await plan.ExecuteNonQueryAsync()!=1)throw new DBConcurrencyException("Planquelle fehlt.");
        }
        using(var op=con.CreateCommand())
        {
            op.Transaction=tx;
            // The operation row is written last, inside the same transaction, so a replay only
            // ever finds fully created documents.
            op.CommandText="INSERT dbo.dokument_anlage_operationen(firma_id,operation_id,user_id,dokument_id,payload_hash) VALUES(@f,@op,@u,@id,@hash)";
            op.Parameters.AddWithValue("f",stand.FirmaId);op.Parameters.AddWithValue("op",operationId);op.Parameters.AddWithValue("u",userId);op.Parameters.AddWithValue("id",neu.ID);op.Parameters.AddWithValue("hash",hash);
            await op.ExecuteNonQueryAsync();
        }
        PruefeKontext(ctx);await tx.CommitAsync();
        // Statistics sync runs only after a successful commit.
        await repository.SyncStatistikNachFinalisierungAsync(neu);
        return neu;
    }

    /// <summary>
    /// Throws when the repository's company or user no longer matches the values captured at the
    /// start of the operation.
    /// </summary>
    private void PruefeKontext(SqlAutoCommandBuilder.SqlRepoContext erwartet)
    {
        var aktuell=repository.AtomikKontext();
        if(aktuell.firma_id!=erwartet.firma_id||aktuell.UserId!=erwartet.UserId)throw new UnauthorizedAccessException("Firma oder Benutzer wurde während des Speicherns geändert.");
    }

    private static async Task<DokumentZahlungsStand> LeseAsync(SqlConnection con,SqlTransaction tx,int firmaId,IReadOnlyCollection<int> ausgang)
    {
        // Rejects a non-positive company, an empty start set, or any non-positive start id.
        if(firmaId<=0||ausgang.Count==0||ausgang.Any(id=>id<=0))throw new ArgumentException("Firma oder Beleg fehlt.");
        var roh=new JArray();
        // All of the company's links are read and locked, because the closure below can reach any
        // of them.
        var links=await LeseTabelleAsync<DokumentLink>(con,tx,"SELECT * FROM dbo.dokument_links WITH(UPDLOCK,HOLDLOCK) WHERE firma_id=@firma ORDER BY id",firmaId,null,roh);
        var ids=new HashSet<int>(ausgang);bool geaendert;
        // Grows the id set to a fixed point. Example: start {5}, links 5→8 and 8→12 in id order;
        // the first pass adds 8 and then 12, and the second pass adds nothing, giving {5, 8, 12}.
        do
        {
            geaendert=false;
            foreach(var link in links)if(ids.Contains(link.FromDokumentId)||ids.Contains(link.ToDokumentId)){geaendert|=ids.Add(link.FromDokumentId);geaendert|=ids.Add(link.ToDokumentId);}
        } while(geaendert);
        // Sorted ids serialized as a JSON array such as [5,8,12] feed OPENJSON in the queries
        // below.
        var jsonIds=JsonConvert.SerializeObject(ids.OrderBy(id=>id));
        var docs=await LeseTabelleAsync<Dokument>(con,tx,"SELECT * FROM dbo.Dokumente WITH(UPDLOCK,HOLDLOCK) WHERE firma_id=@firma AND id IN(SELECT CONVERT(int,[value]) FROM OPENJSON(@ids)) ORDER BY id",firmaId,jsonIds,roh);
        var belege=docs.Where(d=>d.BelegId is > 0).Select(d=>d.BelegId!.Value).Distinct().ToArray();
        // Payments are matched by document id or by the documents' BelegIds; an empty BelegId list
        // serializes to [] and matches nothing on that side.
        var zahlungen=await LeseTabelleAsync<ZahlungseingangModel>(con,tx,"SELECT * FROM dbo.eingangbuch_Zahlungseingaenge WITH(UPDLOCK,HOLDLOCK) WHERE firma_id=@firma AND (dokument_id IN(SELECT CONVERT(int,[value]) FROM OPENJSON(@ids)) OR eingangbuch_id IN(SELECT CONVERT(int,[value]) FROM OPENJSON(@belege))) ORDER BY id",firmaId,jsonIds,roh,belege);
        // Version hashes the raw rows of links, documents and payments, in that order and each
        // sorted by id. Equal data therefore gives an equal hash.
        return new DokumentZahlungsStand{FirmaId=firmaId,AusgangsDokumentIds=ausgang.OrderBy(id=>id).ToArray(),
            Dokumente=docs,Zahlungen=zahlungen,Links=links,
            Version=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(roh.ToString(Formatting.None))))};
    }

    /// <summary>
    /// Maps each row to T and also keeps a JSON copy of every column, then appends that copy to roh
    /// as one array per call.
    /// </summary>
    private static async Task<List<T>> LeseTabelleAsync<T>(SqlConnection con,SqlTransaction tx,string sql,int firmaId,string? ids,JArray roh,int[]? belege=null)where T:class,new()
    {
        using var cmd=con.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;cmd.Parameters.AddWithValue("@firma",firmaId);
        if(ids!=null)cmd.Parameters.Add("@ids",SqlDbType.NVarChar,-1).Value=ids;
        if(belege!=null)cmd.Parameters.Add("@belege",SqlDbType.NVarChar,-1).Value=JsonConvert.SerializeObject(belege);
        var result=new List<T>();var rows=new JArray();
        using var reader=await cmd.ExecuteReaderAsync();
        while(await reader.ReadAsync())
        {
            result.Add(SqlModelMapper.Map<T>(reader));var obj=new JObject();
            // NULL columns become JSON null, so a change between NULL and a value alters the
            // Version hash.
            for(var i=0;i<reader.FieldCount;i++)obj[reader.GetName(i)]=reader.IsDBNull(i)?JValue.CreateNull():JToken.FromObject(reader.GetValue(i));
            rows.Add(obj);
        }
        roh.Add(rows);return result;
    }
}
