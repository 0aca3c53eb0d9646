/*
 * Builds a Firma from a company row by finding columns by name, ignoring case, so a SELECT *
 * result works whatever the column order. A missing or NULL Name or firmen_hash becomes an empty
 * string, and a missing or NULL team_status_aktiv becomes true.
 */
using System;
using System.Data;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Helfer zum Laden der Firma bei der Anmeldung: Firmenzeile spaltenrobust lesen.
/// </summary>
public static class LokaleFirmaAnmeldung
{
    /// <summary>SELECT mit @id; Spalten werden anschließend per Name gesucht.</summary>
    public const string LadeSql = "SELECT TOP 1 * FROM dbo.[Firmen] WHERE [Id]=@id;";

    public static Firma LeseFirma(IDataRecord zeile)
    {
        if (zeile is null) throw new ArgumentNullException(nameof(zeile));

        // Only Id is required: GetOrdinal throws when that column is absent, while the other
        // fields fall back through Ordinal returning -1.
        return new Firma
        {
            Id = zeile.GetInt32(zeile.GetOrdinal("Id")),
            Name = TextOderLeer(zeile, "Name"),
            FirmenHash = TextOderLeer(zeile, "firmen_hash"),
            TeamStatusAktiv = WahrheitswertOder(zeile, "team_status_aktiv", true)
        };
    }

    private static string TextOderLeer(IDataRecord zeile, string spalte)
    {
        int i = Ordinal(zeile, spalte);
        // Convert.ToString also turns non-string values into text, for example 42 into "42"; the
        // ?? "" keeps the result non-null.
        return i >= 0 && !zeile.IsDBNull(i) ? Convert.ToString(zeile.GetValue(i)) ?? "" : "";
    }

    private static bool WahrheitswertOder(IDataRecord zeile, string spalte, bool vorgabe)
    {
        int i = Ordinal(zeile, spalte);
        if (i >= 0 && !zeile.IsDBNull(i))
            return Convert.ToBoolean(zeile.GetValue(i));
        return vorgabe;
    }

    private static int Ordinal(IDataRecord zeile, string spalte)
    {
        // Linear scan in which the first matching name wins; -1 signals that the column is absent.
        for (int i = 0; i < zeile.FieldCount; i++)
        {
            if (string.Equals(zeile.GetName(i), spalte, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }
}
