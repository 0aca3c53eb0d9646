/*
 * Stores and loads yearly form states as JSON rows in dbo.dfv_formularstand, with every operation
 * limited to the company returned by the injected provider. Each call opens its own connection
 * from the factory. Reads list the newest year first. Inserts start a row at version 0. Updates
 * use optimistic concurrency: they match the stored version, increment it, and then copy the new
 * version and change time onto the caller's object.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlDfvFormularRepository : IDfvFormularRepository
{
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaId;
    private readonly Func<Guid?> _userId;
    public SqlDfvFormularRepository(Func<SqlConnection> connectionFactory,Func<int> firmaIdProvider,Func<Guid?> userIdProvider){_connectionFactory=connectionFactory;_firmaId=firmaIdProvider;_userId=userIdProvider;}
    /// <summary>
    /// Any company id of zero or below counts as "none selected", so every public method throws
    /// before a connection is opened.
    /// </summary>
    private int Firma(){int f=_firmaId();if(f<=0) throw new InvalidOperationException("Bitte zuerst eine Firma auswählen."); return f;}
    public async Task<List<DfvFormularDatensatz>> GetListAsync()
    {
        int firma=Firma(); using var con=_connectionFactory(); await con.OpenAsync(); using var cmd=con.CreateCommand();
        // Sorting puts 2024 rows before 2023 rows, and within one year the higher id comes first.
        cmd.CommandText="SELECT id,firma_id,jahr,erstellt_am,geaendert_am,user_id,formular_stand_json,version FROM dbo.dfv_formularstand WHERE firma_id=@firma ORDER BY jahr DESC,id DESC;"; cmd.Parameters.AddWithValue("@firma",firma);
        var result=new List<DfvFormularDatensatz>(); using var reader=await cmd.ExecuteReaderAsync();
        while(await reader.ReadAsync()) result.Add(new DfvFormularDatensatz{Id=reader.GetInt32(0),FirmaId=reader.GetInt32(1),Jahr=reader.GetInt32(2),ErstelltAm=reader.GetDateTime(3),GeaendertAm=reader.GetDateTime(4),UserId=reader.GetGuid(5),FormularStandJson=reader.GetString(6),SpeicherVersion=reader.GetInt32(7)});
        return result;
    }
    public async Task<DfvFormularDatensatz> AddAsync(DfvFormularDatensatz stand)
    {
        // The record's company must equal the current one, so a record cannot be written under
        // another company. A missing user is stored as Guid.Empty.
        ArgumentNullException.ThrowIfNull(stand); int firma=Firma(); if(stand.FirmaId!=firma) throw new InvalidOperationException("Der Dauerfrist-Arbeitsstand gehört zu einer anderen Firma."); Guid user=_userId()??Guid.Empty;
        using var con=_connectionFactory(); await con.OpenAsync(); using var cmd=con.CreateCommand();
        cmd.CommandText="INSERT INTO dbo.dfv_formularstand(firma_id,jahr,erstellt_am,geaendert_am,user_id,formular_stand_json,version) OUTPUT INSERTED.id VALUES(@firma,@jahr,@erstellt,@geaendert,@user,@json,0);";
        // The returned record keeps the caller's ErstelltAm but takes the current UTC time as
        // GeaendertAm. The passed object itself is left unmodified.
        DateTime jetzt=DateTime.UtcNow; Parameter(cmd,stand,firma,user,jetzt); int id=(int)await cmd.ExecuteScalarAsync(); return new DfvFormularDatensatz{Id=id,FirmaId=firma,Jahr=stand.Jahr,ErstelltAm=stand.ErstelltAm,GeaendertAm=jetzt,UserId=user,FormularStandJson=stand.FormularStandJson,SpeicherVersion=0};
    }
    public async Task UpdateAsync(DfvFormularDatensatz stand)
    {
        ArgumentNullException.ThrowIfNull(stand); int firma=Firma(); if(stand.FirmaId!=firma) throw new InvalidOperationException("Der Dauerfrist-Arbeitsstand gehört zu einer anderen Firma."); Guid user=_userId()??Guid.Empty;
        using var con=_connectionFactory(); await con.OpenAsync(); using var cmd=con.CreateCommand();
        // Including firma_id and jahr in the filter means an update can neither move a row to
        // another company nor change its year.
        cmd.CommandText="UPDATE dbo.dfv_formularstand SET formular_stand_json=@json,geaendert_am=@geaendert,user_id=@user,version=version+1 WHERE id=@id AND firma_id=@firma AND jahr=@jahr AND version=@version;";
        DateTime jetzt=DateTime.UtcNow; Parameter(cmd,stand,firma,user,jetzt); cmd.Parameters.AddWithValue("@id",stand.Id); cmd.Parameters.AddWithValue("@version",stand.SpeicherVersion);
        // If the caller holds version 3 and another save already raised the row to 4, no row
        // matches. The exception is thrown and stand stays unchanged.
        if(await cmd.ExecuteNonQueryAsync()!=1) throw new DBConcurrencyException("Der Dauerfrist-Arbeitsstand wurde inzwischen geändert. Ihre Eingaben bleiben geöffnet; bitte die neue Fassung vergleichen.");
        // Bringing the local copy to the new version lets the same object be saved again without a
        // conflict.
        stand.SpeicherVersion++; stand.GeaendertAm=jetzt;
    }
    /// <summary>
    /// The JSON is sent as NVARCHAR(MAX), which the size of -1 selects, so long documents do not
    /// depend on an inferred parameter length.
    /// </summary>
    private static void Parameter(SqlCommand cmd,DfvFormularDatensatz s,int firma,Guid user,DateTime jetzt){cmd.Parameters.AddWithValue("@firma",firma);cmd.Parameters.AddWithValue("@jahr",s.Jahr);cmd.Parameters.AddWithValue("@erstellt",s.ErstelltAm);cmd.Parameters.AddWithValue("@geaendert",jetzt);cmd.Parameters.AddWithValue("@user",user);cmd.Parameters.Add("@json",SqlDbType.NVarChar,-1).Value=s.FormularStandJson;}
}
