/*
 * Saves and loads per-company, per-year JSON form states in dbo.ust_jahr_formularstand, opening a
 * fresh connection for each call. Every public method first resolves the current company through
 * Firma(), and both AddAsync and UpdateAsync fill their shared parameters through Parameter. A
 * version column drives optimistic concurrency: an insert starts it at 0, and each successful
 * update raises it by one.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
namespace BribeRio.Database.SqlRepository;
public sealed class SqlUStJahrFormularRepository : IUStJahrFormularRepository
{
 /// <summary>
 /// The providers are called on every operation, so a change of the selected company or user takes
 /// effect on the next call.
 /// </summary>
 private readonly Func<SqlConnection> _connectionFactory;
 private readonly Func<int> _firmaId;
 private readonly Func<Guid?> _userId;
 public SqlUStJahrFormularRepository(Func<SqlConnection>connectionFactory,Func<int>firmaIdProvider,Func<Guid?>userIdProvider){_connectionFactory=connectionFactory;_firmaId=firmaIdProvider;_userId=userIdProvider;}
 /// <summary>
 /// A company id of zero or below counts as no selection, so nothing is read or written without
 /// one.
 /// </summary>
 private int Firma(){var f=_firmaId();if(f<=0)throw new InvalidOperationException("Bitte zuerst eine Firma auswählen.");return f;}
 /// <summary>
 /// Columns are read by position, so the SELECT order must match the ordinals. Rows are sorted
 /// newest year first, and within a year by highest id first.
 /// </summary>
 public async Task<List<UStJahrFormularDatensatz>>GetListAsync(){int firma=Firma();using var con=_connectionFactory();await con.OpenAsync();using var cmd=con.CreateCommand();cmd.CommandText="SELECT id,firma_id,jahr,erstellt_am,geaendert_am,user_id,formular_stand_json,version FROM dbo.ust_jahr_formularstand WHERE firma_id=@firma ORDER BY jahr DESC,id DESC;";cmd.Parameters.AddWithValue("@firma",firma);var list=new List<UStJahrFormularDatensatz>();using var reader=await cmd.ExecuteReaderAsync();while(await reader.ReadAsync())list.Add(new UStJahrFormularDatensatz{Id=reader.GetInt32(0),FirmaId=reader.GetInt32(1),Jahr=reader.GetInt32(2),ErstelltAm=reader.GetDateTime(3),GeaendertAm=reader.GetDateTime(4),UserId=reader.GetGuid(5),FormularStandJson=reader.GetString(6),SpeicherVersion=reader.GetInt32(7)});return list;}
 /// <summary>
 /// A missing user is stored as Guid.Empty. ErstelltAm comes from the caller, while GeaendertAm is
 /// the current UTC time. The result is a new object, and the passed-in stand keeps its old values.
 /// </summary>
 public async Task<UStJahrFormularDatensatz>AddAsync(UStJahrFormularDatensatz stand){ArgumentNullException.ThrowIfNull(stand);int firma=Firma();var user=_userId()??Guid.Empty;using var con=_connectionFactory();await con.OpenAsync();using var cmd=con.CreateCommand();cmd.CommandText="INSERT INTO dbo.ust_jahr_formularstand(firma_id,jahr,erstellt_am,geaendert_am,user_id,formular_stand_json,version) OUTPUT INSERTED.id VALUES(@firma,@jahr,@erstellt,@geaendert,@user,@json,0);";var jetzt=DateTime.UtcNow;Parameter(cmd,stand,firma,user,jetzt);int id=(int)await cmd.ExecuteScalarAsync()!;return new UStJahrFormularDatensatz{Id=id,FirmaId=firma,Jahr=stand.Jahr,ErstelltAm=stand.ErstelltAm,GeaendertAm=jetzt,UserId=user,FormularStandJson=stand.FormularStandJson,SpeicherVersion=0};}
 public async Task UpdateAsync(UStJahrFormularDatensatz stand)
 {
  // Version, company and year must all still match. For example, if the stand holds version 3 but
  // the row is already at 4, no row matches and a DBConcurrencyException is thrown. On a match the
  // row becomes 4, and the stand is updated the same way.
  ArgumentNullException.ThrowIfNull(stand);int firma=Firma();if(stand.FirmaId!=firma)throw new InvalidOperationException("Der Jahresarbeitsstand gehört zu einer anderen Firma.");var user=_userId()??Guid.Empty;using var con=_connectionFactory();await con.OpenAsync();using var cmd=con.CreateCommand();cmd.CommandText="UPDATE dbo.ust_jahr_formularstand SET formular_stand_json=@json,geaendert_am=@geaendert,user_id=@user,version=version+1 WHERE id=@id AND firma_id=@firma AND jahr=@jahr AND version=@version;";var jetzt=DateTime.UtcNow;Parameter(cmd,stand,firma,user,jetzt);cmd.Parameters.AddWithValue("@id",stand.Id);cmd.Parameters.AddWithValue("@version",stand.SpeicherVersion);if(await cmd.ExecuteNonQueryAsync()!=1)throw new DBConcurrencyException("Der Jahresarbeitsstand wurde inzwischen geändert. Ihre Eingaben bleiben geöffnet; bitte die neue Fassung vergleichen.");stand.SpeicherVersion++;stand.GeaendertAm=jetzt;
 }
 private static void Parameter(SqlCommand cmd,UStJahrFormularDatensatz s,int firma,Guid user,DateTime jetzt){cmd.Parameters.AddWithValue("@firma",firma);cmd.Parameters.AddWithValue("@jahr",s.Jahr);cmd.Parameters.AddWithValue("@erstellt",s.ErstelltAm);cmd.Parameters.AddWithValue("@geaendert",jetzt);cmd.Parameters.AddWithValue("@user",user);cmd.Parameters.Add("@json",SqlDbType.NVarChar,-1).Value=s.FormularStandJson;}
}
