/*
 * Stores document automations and their runs in DokumentAutomatisierungen and
 * DokumentAutomatisierungLaeufe, and limits every statement to the firm id from the injected
 * provider. Reads map each row through SqlModelMapper. Inserts stamp the current firm onto the
 * object, get the new key through OUTPUT INSERTED.[Id] and write it back to the same instance.
 * FuelleParameter builds the parameters shared by insert and update, and
 * UpdateAutomatisierungAsync replaces its firm value afterwards. TryAddLaufAsync returns false for
 * inserts rejected with a number that DbUniqueViolation.IstSqlNummer accepts. Every method opens
 * and disposes its own connection.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlDokumentAutomatisierungRepository : IDokumentAutomatisierungRepository
{
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// It is read on every call, so each statement uses the firm that is current at that moment.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    public SqlDokumentAutomatisierungRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }
    public async Task<List<DokumentAutomatisierung>> GetAutomatisierungenAsync()
    {
        var list = new List<DokumentAutomatisierung>();
        using var con = _connectionFactory(); await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Rows come back ordered by next due date, earliest first; with SELECT *, matching columns
        // to properties is left to SqlModelMapper.
        cmd.CommandText = "SELECT * FROM dbo.[DokumentAutomatisierungen] WHERE [firma_id] = @firma ORDER BY [NaechsteFaelligkeit];";
        cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(SqlModelMapper.Map<DokumentAutomatisierung>(reader));
        return list;
    }

    public async Task<DokumentAutomatisierung> AddAutomatisierungAsync(DokumentAutomatisierung a)
    {
        // Overwrites any FirmaId the caller set, so the inserted row always belongs to the current
        // firm.
        a.FirmaId = _firmaIdProvider();
        using var con = _connectionFactory(); await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO dbo.[DokumentAutomatisierungen]
                ([firma_id],[Typ],[QuelleDokumentId],[QuelleBestellungId],[Titel],[Intervall],[StartAb],[EndeAm],
                 [NaechsteFaelligkeit],[GueltigkeitsTage],[Aktiv],[Notiz],[ErstelltVon],[ErstelltAm])
                OUTPUT INSERTED.[Id]
                VALUES (@firma,@typ,@qdok,@qbest,@titel,@intervall,@start,@ende,@naechste,@gueltig,@aktiv,@notiz,@von,@am);";
        FuelleParameter(cmd, a);
        // OUTPUT INSERTED.[Id] returns the generated key as a single scalar; it is stored on the
        // passed object, which is then returned as is.
        a.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return a;
    }

    public async Task UpdateAutomatisierungAsync(DokumentAutomatisierung a)
    {
        using var con = _connectionFactory(); await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // The firma_id condition means an Id belonging to another firm, or one that does not
        // exist, updates zero rows without an error. ErstelltVon and ErstelltAm are not in the SET
        // list, so they keep their inserted values.
        cmd.CommandText = @"UPDATE dbo.[DokumentAutomatisierungen] SET
                [Typ]=@typ,[QuelleDokumentId]=@qdok,[QuelleBestellungId]=@qbest,[Titel]=@titel,[Intervall]=@intervall,
                [StartAb]=@start,[EndeAm]=@ende,[NaechsteFaelligkeit]=@naechste,[GueltigkeitsTage]=@gueltig,
                [Aktiv]=@aktiv,[Notiz]=@notiz
                WHERE [Id]=@id AND [firma_id]=@firma;";
        FuelleParameter(cmd, a);
        // FuelleParameter bound a.FirmaId; replacing it with the provider's value makes the firm
        // filter independent of what the object carries.
        cmd.Parameters["@firma"].Value = _firmaIdProvider();
        cmd.Parameters.AddWithValue("@id", a.Id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Binds the parameters that insert and update share. Nullable members become DBNull, so their
    /// columns get SQL NULL, and a null Titel becomes an empty string. StartAb, EndeAm and
    /// NaechsteFaelligkeit are cut to their date part, so a StartAb at 14:30 is stored as midnight
    /// of that day, while ErstelltAm keeps its time.
    /// </summary>
    private static void FuelleParameter(SqlCommand cmd, DokumentAutomatisierung a)
    {
        cmd.Parameters.AddWithValue("@firma", a.FirmaId);
        cmd.Parameters.AddWithValue("@typ", a.Typ);
        cmd.Parameters.AddWithValue("@qdok", (object)a.QuelleDokumentId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@qbest", (object)a.QuelleBestellungId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@titel", a.Titel ?? "");
        cmd.Parameters.AddWithValue("@intervall", a.Intervall);
        cmd.Parameters.AddWithValue("@start", a.StartAb.Date);
        cmd.Parameters.AddWithValue("@ende", (object)a.EndeAm?.Date ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@naechste", a.NaechsteFaelligkeit.Date);
        cmd.Parameters.AddWithValue("@gueltig", (object)a.GueltigkeitsTage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@aktiv", a.Aktiv);
        cmd.Parameters.AddWithValue("@notiz", (object)a.Notiz ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@von", (object)a.ErstelltVon ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@am", a.ErstelltAm);
    }

    public async Task DeleteAutomatisierungAsync(int id)
    {
        using var con = _connectionFactory(); await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Like the update, this is limited to the current firm, so a non-matching Id deletes
        // nothing and raises no error.
        cmd.CommandText = "DELETE FROM dbo.[DokumentAutomatisierungen] WHERE [Id]=@id AND [firma_id]=@firma;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }
    public async Task<List<DokumentAutomatisierungLauf>> GetLaeufeAsync(int? automatisierungId = null)
    {
        var list = new List<DokumentAutomatisierungLauf>();
        using var con = _connectionFactory(); await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Without an id, all runs of the firm are listed; with one, only that automation's runs.
        // In both cases the newest due date comes first.
        cmd.CommandText = automatisierungId.HasValue
            ? "SELECT * FROM dbo.[DokumentAutomatisierungLaeufe] WHERE [firma_id]=@firma AND [AutomatisierungId]=@auto ORDER BY [FaelligAm] DESC;"
            : "SELECT * FROM dbo.[DokumentAutomatisierungLaeufe] WHERE [firma_id]=@firma ORDER BY [FaelligAm] DESC;";
        cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
        // @auto is added only when the filtered query text is used, so the parameter list always
        // matches the statement.
        if (automatisierungId.HasValue) cmd.Parameters.AddWithValue("@auto", automatisierungId.Value);
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) list.Add(SqlModelMapper.Map<DokumentAutomatisierungLauf>(reader));
        return list;
    }

    public async Task<bool> TryAddLaufAsync(DokumentAutomatisierungLauf lauf)
    {
        // As in AddAutomatisierungAsync, the firm comes from the provider, not from the caller.
        lauf.FirmaId = _firmaIdProvider();
        using var con = _connectionFactory(); await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO dbo.[DokumentAutomatisierungLaeufe]
                ([firma_id],[AutomatisierungId],[PeriodenSchluessel],[FaelligAm],[Status],[DokumentId],[BestellungId],[ErledigtVon],[ErledigtAm])
                OUTPUT INSERTED.[Id]
                VALUES (@firma,@auto,@periode,@faellig,@status,@dok,@best,@von,@am);";
        cmd.Parameters.AddWithValue("@firma", lauf.FirmaId);
        cmd.Parameters.AddWithValue("@auto", lauf.AutomatisierungId);
        cmd.Parameters.AddWithValue("@periode", lauf.PeriodenSchluessel);
        // FaelligAm is cut to its date, while ErledigtAm is sent with its time.
        cmd.Parameters.AddWithValue("@faellig", lauf.FaelligAm.Date);
        cmd.Parameters.AddWithValue("@status", lauf.Status);
        cmd.Parameters.AddWithValue("@dok", (object)lauf.DokumentId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@best", (object)lauf.BestellungId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@von", (object)lauf.ErledigtVon ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@am", lauf.ErledigtAm);
        // Only SqlExceptions whose number DbUniqueViolation.IstSqlNummer accepts become false, and
        // lauf.Id is then left unassigned; any other exception reaches the caller.
        try
        {
            lauf.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            return true;
        }
        catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
        {
            return false; // Periode bereits vorhanden (lautlos ueberspringen)
        }
    }
}
