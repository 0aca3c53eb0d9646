using BribeRio.Database.SqlRepository;
using BribeRio.Database.SupabaseRepository;

namespace BribeRio.Database;

/// <summary>
/// Wählt den Repository-Port hinter <see cref="IBribeRioDatabase"/> aus.
/// </summary>
public static class DokumentListenPatchRepository
{
    /// <summary>
    /// Liefert den Port der angegebenen Datenbank.
    /// </summary>
    /// <param name="db">Datenbankzugriff.</param>
    public static IDokumentListenPatchRepository Fuer(IBribeRioDatabase db)
    {
        // Order matters: a Dokumente repository that implements the port itself wins over the SQL
        // wrapper.
        if (db.Dokumente is IDokumentListenPatchRepository eigen)
            return eigen;
        if (db.Dokumente is SqlDokumenteRepository sqlRepository)
            return new SqlDokumentListenPatchRepository(sqlRepository);
        // Supabase is chosen by the database type, not by its Dokumente repository. Any other
        // backend throws.
        if (db is not DatabaseSupabase supabase)
            throw new InvalidOperationException("Atomare Massenbearbeitung ist für diese Datenbank nicht verfügbar.");
        return new SupabaseDokumentListenPatchRepository(supabase);
    }
}
