/*
 * Keeps per-company working states as JSON rows in dbo.euer_formularstand, using a version column
 * for optimistic concurrency. Every method first resolves the active company through Firma, which
 * throws when none is selected. Inserts start at version 0, and each successful update raises the
 * version in the database and on the passed object together.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// EÜR-Arbeitsstände je Firma, gespeichert als JSON mit Versionsprüfung beim Ändern.
/// </summary>
public sealed class SqlEuerFormularRepository : IEuerFormularRepository
{
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaId;
    private readonly Func<Guid?> _userId;
    public SqlEuerFormularRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    { _connectionFactory=connectionFactory; _firmaId=firmaIdProvider; _userId=userIdProvider; }
    /// <summary>
    /// A company id of 0 or below throws before any connection is opened, so no query ever runs
    /// without a company filter.
    /// </summary>
    private int Firma(){ var x=_firmaId(); if(x<=0) throw new InvalidOperationException("Bitte zuerst eine Firma auswählen."); return x; }
    /// <summary>
    /// Sorted by newest year first, then by highest id; the version column is exposed as
    /// SpeicherVersion, which UpdateAsync later needs to match.
    /// </summary>
    public async Task<List<EuerFormularDatensatz>> GetListAsync(){ var firma=Firma(); using var con=_connectionFactory(); await con.OpenAsync(); using var cmd=con.CreateCommand(); cmd.CommandText="SELECT id,firma_id,jahr,von,bis,erstellt_am,geaendert_am,user_id,formular_stand_json,version FROM dbo.euer_formularstand WHERE firma_id=@firma ORDER BY jahr DESC,id DESC;"; cmd.Parameters.AddWithValue("@firma",firma); var result=new List<EuerFormularDatensatz>(); using var reader=await cmd.ExecuteReaderAsync(); while(await reader.ReadAsync()) result.Add(new EuerFormularDatensatz{Id=reader.GetInt32(0),FirmaId=reader.GetInt32(1),Jahr=reader.GetInt32(2),Von=reader.GetDateTime(3),Bis=reader.GetDateTime(4),ErstelltAm=reader.GetDateTime(5),GeaendertAm=reader.GetDateTime(6),UserId=reader.GetGuid(7),FormularStandJson=reader.GetString(8),SpeicherVersion=reader.GetInt32(9)}); return result; }
    /// <summary>
    /// A missing user id is stored as Guid.Empty. The returned object keeps the caller's
    /// ErstelltAm, sets GeaendertAm to the UTC time used in the insert, and starts at
    /// SpeicherVersion 0.
    /// </summary>
    public async Task<EuerFormularDatensatz> AddAsync(EuerFormularDatensatz stand){ var firma=Firma(); var user=_userId()??Guid.Empty; using var con=_connectionFactory(); await con.OpenAsync(); using var cmd=con.CreateCommand(); cmd.CommandText="INSERT INTO dbo.euer_formularstand(firma_id,jahr,von,bis,erstellt_am,geaendert_am,user_id,formular_stand_json,version) OUTPUT INSERTED.id VALUES(@firma,@jahr,@von,@bis,@erstellt,@geaendert,@user,@json,0);"; var jetzt=DateTime.UtcNow; Parameter(cmd,stand,firma,user,jetzt); var id=(int)await cmd.ExecuteScalarAsync(); return new EuerFormularDatensatz{Id=id,FirmaId=firma,Jahr=stand.Jahr,Von=stand.Von.Date,Bis=stand.Bis.Date,ErstelltAm=stand.ErstelltAm,GeaendertAm=jetzt,UserId=user,FormularStandJson=stand.FormularStandJson,SpeicherVersion=0}; }
    /// <summary>
    /// The WHERE clause matches id, company, year, period and version together; any mismatch
    /// updates 0 rows and throws DBConcurrencyException. For example, a stand at SpeicherVersion 3
    /// only updates a row still at version 3; the row becomes 4 and the object's SpeicherVersion
    /// becomes 4.
    /// </summary>
    public async Task UpdateAsync(EuerFormularDatensatz stand){ var firma=Firma(); if(stand.FirmaId!=firma) throw new InvalidOperationException("Der EÜR-Arbeitsstand gehört zu einer anderen Firma."); var user=_userId()??Guid.Empty; using var con=_connectionFactory(); await con.OpenAsync(); using var cmd=con.CreateCommand(); cmd.CommandText="UPDATE dbo.euer_formularstand SET formular_stand_json=@json,geaendert_am=@geaendert,user_id=@user,version=version+1 WHERE id=@id AND firma_id=@firma AND jahr=@jahr AND von=@von AND bis=@bis AND version=@version;"; var jetzt=DateTime.UtcNow; Parameter(cmd,stand,firma,user,jetzt); cmd.Parameters.AddWithValue("@id",stand.Id); cmd.Parameters.AddWithValue("@version",stand.SpeicherVersion); if(await cmd.ExecuteNonQueryAsync()!=1) throw new DBConcurrencyException("Der gespeicherte EÜR-Arbeitsstand wurde inzwischen geändert. Ihre Eingaben bleiben geöffnet; bitte die neue Fassung vergleichen."); stand.SpeicherVersion++; stand.GeaendertAm=jetzt; }
    /// <summary>
    /// The period parameters are typed as Date so they compare exactly with the stored dates in the
    /// UPDATE filter; the JSON goes as nvarchar(max), since size -1 means unlimited length.
    /// </summary>
    private static void Parameter(SqlCommand cmd, EuerFormularDatensatz s, int firma, Guid user, DateTime jetzt){ cmd.Parameters.AddWithValue("@firma",firma); cmd.Parameters.AddWithValue("@jahr",s.Jahr); cmd.Parameters.Add("@von",SqlDbType.Date).Value=s.Von.Date; cmd.Parameters.Add("@bis",SqlDbType.Date).Value=s.Bis.Date; cmd.Parameters.AddWithValue("@erstellt",s.ErstelltAm); cmd.Parameters.AddWithValue("@geaendert",jetzt); cmd.Parameters.AddWithValue("@user",user); cmd.Parameters.Add("@json",SqlDbType.NVarChar,-1).Value=s.FormularStandJson; }
}
