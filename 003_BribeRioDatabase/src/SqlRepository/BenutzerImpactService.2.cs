using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Wie stark der Nutzer in der Mandantendatenbank verdrahtet ist — für die Sperren-Bestätigung.
    /// Zwei-Spalten-Filter (Besitz UND Firma). Durchsucht und lädt keine Daten — der Nutzer sieht nur die Zahlen.
    /// <para/>Scheitert die Abfrage einer Tabelle mit einem Datenbankfehler (z. B. fehlende Tabelle/Spalte bei
    /// anderem Schema-Alter), zählt sie wie 0.
    /// </summary>
    public sealed class BenutzerImpactService
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly IReadOnlyList<BenutzerImpactSpec> _specs;

        public BenutzerImpactService(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider,
            IReadOnlyList<BenutzerImpactSpec>? specs = null)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            // Null specs fall back to the five standard modules; an empty list yields an empty
            // result.
            _specs = specs ?? StandardSpecs;
        }

        /// <summary>
        /// Standard-Verdrahtung: die fünf Module mit Nutzerbindung.
        /// </summary>
        public static IReadOnlyList<BenutzerImpactSpec> StandardSpecs { get; } = new[]
        {
            new BenutzerImpactSpec("Dokumente", "Dokumente", "User_Id", "firma_id"),
            new BenutzerImpactSpec("Kunden", "Kunden", "user_id", "firma_id"),
            new BenutzerImpactSpec("Produkte", "Produkte", "user_id", "firma_id"),
            new BenutzerImpactSpec("Termine", "Kalender_Termine", "user_id", "firma_id"),
            new BenutzerImpactSpec("Lagerbewegungen", "lagerbewegungen", "user_id", "firma_id"),
        };

        /// <summary>
        /// Trefferzahlen je Modul — nur die Module mit > 0. Eine Tabelle ohne die Firmenspalte (alter Zuschnitt)
        /// nimmt am Filter nicht teil → zählt 0, statt einen Fehler zu werfen.
        /// </summary>
        public async Task<List<BenutzerImpactCount>> GetCountsAsync(Guid userId)
        {
            // The company is read once per call, so all counts use the same company even if the
            // provider changes meanwhile.
            int firmaId = _firmaIdProvider();
            var result = new List<BenutzerImpactCount>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Order of the result follows the spec order, minus modules with zero rows.
            foreach (var spec in _specs)
            {
                // Each table runs in its own try, so one failing table does not abort the others;
                // the connection stays open for the next spec.
                try
                {
                    using var cmd = con.CreateCommand();
                    // Tabelle/Spalten stammen aus der Spec-Liste, nicht aus einer Nutzereingabe.
                    cmd.CommandText = $"SELECT COUNT(*) FROM dbo.{Bezeichner(spec.Tabelle)} WHERE {Bezeichner(spec.UserSpalte)}=@uid AND {Bezeichner(spec.FirmaSpalte)}=@fid;";
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@fid", firmaId);
                    // COUNT(*) always returns one row, so the scalar is never null here; a zero
                    // count is left out of the result.
                    int count = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                    if (count > 0)
                        result.Add(new BenutzerImpactCount { Modul = spec.Modul, Anzahl = count });
                }
                catch (SqlException)
                {
                    // Fehlende Tabelle/Spalte (anderes Schema-Alter) → zählt nicht als Bindung.
                }
            }

            return result;
        }

        /// <summary>
        /// Brackets the name and doubles any ']' so it stays one identifier; null becomes "[]".
        /// Example: "a]b" becomes "[a]]b]".
        /// </summary>
        private static string Bezeichner(string? name)
            => "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
    }
}
