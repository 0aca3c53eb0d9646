/*
 * Applies a partial change set to one document row inside a serializable transaction, after
 * validating the patch and checking that the shared repository's context still names the patch's
 * company. It reads the row under update locks and rejects it if it is cancelled or its type no
 * longer matches the expected one. It then builds an UPDATE from only the fields the patch flags
 * as changed, rereads the row in the same transaction and commits, returning the stored state.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Services;
namespace BribeRio.Database.SqlRepository;
public sealed class SqlDokumentListenPatchRepository:IDokumentListenPatchRepository
{
    SqlDokumenteRepository _dokumente;
    public SqlDokumentListenPatchRepository(SqlDokumenteRepository repository)=>_dokumente=repository;
    public async Task<Dokument> AnwendenAsync(DokumentListenPatch patch)
    {
        // The company check fails with UnauthorizedAccessException when the context's firma_id
        // differs from patch.FirmaId, before any connection is opened.
        patch.Pruefe(); if(_dokumente.AtomikKontext().firma_id!=patch.FirmaId)throw new UnauthorizedAccessException("Firma hat sich geändert.");
        await using SqlConnection con=_dokumente.ErzeugeVerbindung(); await con.OpenAsync().ConfigureAwait(false);
        await using SqlTransaction tx=(SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.Serializable).ConfigureAwait(false);
        // UPDLOCK with HOLDLOCK keeps the row locked until commit, so the checks and the update
        // see the same data. The method is called again after the update to return the saved row,
        // and it throws when no row matches company and id.
        async Task<Dokument> LeseDokumentAsync(){await using SqlCommand read=con.CreateCommand();read.Transaction=tx;read.CommandText="SELECT * FROM dbo.Dokumente WITH(UPDLOCK,HOLDLOCK) WHERE firma_id=@firma AND id=@id";read.Parameters.AddWithValue("@firma",patch.FirmaId);read.Parameters.AddWithValue("@id",patch.DokumentId);await using SqlDataReader reader=await read.ExecuteReaderAsync().ConfigureAwait(false);if(!await reader.ReadAsync().ConfigureAwait(false))throw new InvalidOperationException("Beleg ist nicht mehr vorhanden.");return SqlModelMapper.Map<Dokument>(reader);}
        var aktuell=await LeseDokumentAsync(); if(aktuell.Storniert||!string.Equals(aktuell.DokumentTyp,patch.ErwarteterTyp,StringComparison.Ordinal))throw new InvalidOperationException("Beleg wurde inzwischen storniert oder hat seine Art geändert. Bitte neu laden.");
        // Aenderungsdatum is always set, so the SET list is never empty even when no change flag
        // is true; DateTime.Now is the client's local time.
        await using SqlCommand cmd=con.CreateCommand();cmd.Transaction=tx;var sets=new List<string>{"Aenderungsdatum=@zeit"};cmd.Parameters.AddWithValue("@zeit",DateTime.Now);
        // When an offer moves to a status that is not a loss status, a stored loss reason becomes
        // 0 and a stored remark becomes an empty string, while NULL values stay NULL.
        if(patch.StatusAendern){sets.Add("DokumentStatus=@status");cmd.Parameters.AddWithValue("@status",patch.Status);if(AngebotVerlustgrundRegel.IstAngebot(aktuell)&&!AngebotVerlustgrundRegel.IstVerlustStatus(patch.Status)){sets.Add("AngebotVerlustgrund=CASE WHEN AngebotVerlustgrund IS NULL THEN NULL ELSE 0 END");sets.Add("AngebotVerlustBemerkung=CASE WHEN AngebotVerlustBemerkung IS NULL THEN NULL ELSE N'' END");}}
        if(patch.GeliefertAendern){sets.Add("Geliefert=@geliefert");cmd.Parameters.AddWithValue("@geliefert",patch.Geliefert);}
        if(patch.GesendetAendern){sets.Add("DokumentGesendet=@gesendet");cmd.Parameters.AddWithValue("@gesendet",patch.Gesendet);}
        // In append mode a blank or NULL remark is replaced, otherwise the new text follows a
        // CRLF, so "A" plus "B" gives "A\r\nB". Size -1 means NVARCHAR(MAX), and a null Bemerkung
        // is sent as an empty string.
        if(patch.BemerkungAendern){sets.Add(patch.BemerkungErsetzen?"Bemerkung=@bemerkung":"Bemerkung=CASE WHEN NULLIF(LTRIM(RTRIM(Bemerkung)),N'') IS NULL THEN @bemerkung ELSE Bemerkung+NCHAR(13)+NCHAR(10)+@bemerkung END");cmd.Parameters.Add("@bemerkung",System.Data.SqlDbType.NVarChar,-1).Value=patch.Bemerkung??"";}
        cmd.CommandText="UPDATE dbo.Dokumente SET "+string.Join(',',sets)+" WHERE firma_id=@firma AND id=@id";cmd.Parameters.AddWithValue("@firma",patch.FirmaId);cmd.Parameters.AddWithValue("@id",patch.DokumentId);
        // Any affected-row count other than 1 throws before commit, and disposing the uncommitted
        // transaction rolls it back.
        if(await cmd.ExecuteNonQueryAsync().ConfigureAwait(false)!=1)throw new InvalidOperationException("Beleg wurde nicht gespeichert.");var gespeichert=await LeseDokumentAsync();await tx.CommitAsync().ConfigureAwait(false);return gespeichert;
    }
}
