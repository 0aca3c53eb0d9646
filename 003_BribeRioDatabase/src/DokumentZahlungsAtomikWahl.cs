using BribeRio.Database.SqlRepository;
using BribeRio.Database.SupabaseRepository;

namespace BribeRio.Database;

/// <summary>
/// Wählt den atomaren Zahlungspfad zur konkreten Datenbank aus.
/// </summary>
public static class DokumentZahlungsAtomikWahl
{
    /// <summary>
    /// DokumentZahlungsAtomik aus der übergebenen Datenbank ablesen. Implementiert das
    /// Dokumente-Repository die Schnittstelle selbst, wird es geliefert; sonst wird zum SQL-
    /// oder Supabase-Repository der passende Pfad gebaut, andernfalls bleibt das Ergebnis `null`.
    /// </summary>
    public static IDokumentZahlungsAtomik? Fuer(IBribeRioDatabase db)
    {
        if (db == null)
        {
            return null;
        }

        // Order matters: a repository that implements the interface itself wins over the SQL and
        // Supabase fallbacks.
        if (db.Dokumente is IDokumentZahlungsAtomik atomik)
            return atomik;

        if (db.Dokumente is SqlDokumenteRepository sqlRepo)
            return new SqlDokumentZahlungsAtomik(sqlRepo);

        // The Supabase path is chosen by the database type, not by the repository type.
        if (db is DatabaseSupabase sb)
            return new SupabaseDokumentZahlungsAtomik(sb);

        return null;
    }

    /// <summary>
    /// Variante mit einer Auflösungsfunktion für die eigentliche Datenbank; liefert sie
    /// nichts, wird die übergebene Datenbank selbst geprüft.
    /// </summary>
    public static IDokumentZahlungsAtomik? Fuer(
        IBribeRioDatabase db,
        Func<IBribeRioDatabase, IBribeRioDatabase?>? entpacken) =>
        db is null ? null : Fuer(entpacken?.Invoke(db) ?? db);
}
