using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Auswirkungsanzeige vor einer Lizenzloeschung: zaehlt je Modul, wie viele
    /// Datensaetze ueber das jeweilige Benutzerfeld an einem Mitarbeiter hingen.
    /// <para>
    /// <b>Zaehlung, keine Mutation</b> — es wird nur mit WHERE gezaehlt, es kommt
    /// kein Datensatz hinzu oder weg.
    /// </para>
    /// <para>
    /// Je Modul wird ein <b>eigener</b> <c>SqlCommand</c> erzeugt. <b>Ein Modul
    /// darf fehlschlagen (z.B. weil seine Tabelle fehlt), die ANDEREN werden
    /// trotzdem gezaehlt.</b>
    /// </para>
    /// </summary>
    public sealed class BenutzerImpactService
    {
        /// <summary>
        /// Each call to GetCountsAsync takes a new connection from this factory and disposes it
        /// when the call ends.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;

        private readonly Func<int> _firmaIdProvider;

        private readonly IReadOnlyList<BenutzerImpactSpec> _specs;

        public BenutzerImpactService(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            IReadOnlyList<BenutzerImpactSpec> specs = null)
        {
            _connectionFactory = connectionFactory
                ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider
                ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            // Null falls back to StandardSpecs. An empty list is kept as given and always yields
            // an empty result.
            _specs = specs ?? StandardSpecs;
        }

        /// <summary>
        /// Die fuenf Standardmodule: Dokumente, Kunden, Produkte, Termine und
        /// Lagerbewegungen — <b>NICHT die Zeitwirtschaft</b>.
        /// </summary>
        public static IReadOnlyList<BenutzerImpactSpec> StandardSpecs { get; } =
            new[]
            {
                new BenutzerImpactSpec(
                    "Dokumente", "Dokumente", "User_Id", "firma_id"),
                new BenutzerImpactSpec(
                    "Kunden", "Kunden", "user_id", "firma_id"),
                new BenutzerImpactSpec(
                    "Produkte", "Produkte", "user_id", "firma_id"),
                new BenutzerImpactSpec(
                    "Termine", "Kalender_Termine", "user_id", "firma_id"),
                new BenutzerImpactSpec(
                    "Lagerbewegungen", "lagerbewegungen", "user_id", "firma_id")
            };

        /// <summary>
        /// Zaehlt je Spec die Datensaetze zu <paramref name="userId"/> in der
        /// aktuellen Firma — nur Module mit Treffern kommen ins Ergebnis.
        /// </summary>
        public async Task<List<BenutzerImpactCount>> GetCountsAsync(Guid userId)
        {
            // This is read once before the loop, so every module is counted against the same firm
            // id.
            var firmaId = _firmaIdProvider();
            var result = new List<BenutzerImpactCount>();

            // All modules share one connection. A SqlException from opening it is outside the
            // per-module try, so it aborts the whole call.
            using var con = _connectionFactory();
            await con.OpenAsync();

            foreach (var spec in _specs)
            {
                // Only SqlException is swallowed here. Any other exception aborts the whole call,
                // and the counts gathered so far are lost.
                try
                {
                    using var cmd = con.CreateCommand();
                    // Table and column names cannot be SQL parameters, so they go in as
                    // bracket-quoted identifiers. Only the user and firm values are bound as
                    // parameters.
                    cmd.CommandText =
                        $"SELECT COUNT(*) FROM dbo.[{Bezeichner(spec.Tabelle)}] " +
                        $"WHERE [{Bezeichner(spec.UserSpalte)}]=@uid AND " +
                        $"[{Bezeichner(spec.FirmaSpalte)}]=@fid;";
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@fid", firmaId);

                    var scalar = await cmd.ExecuteScalarAsync();
                    var anzahl = Convert.ToInt32(scalar);
                    // Modules with zero hits are left out. So are modules whose command failed,
                    // and the result cannot tell the two apart.
                    if (anzahl > 0)
                    {
                        result.Add(new BenutzerImpactCount
                        {
                            Modul = spec.Modul,
                            Anzahl = anzahl
                        });
                    }
                }
                catch (SqlException)
                {
                    // Ein verzeichnisfremdes Modul (z.B. Tabelle fehlt)
                    // darf die anderen Anzeigen nicht mit Fehler abbrechen
                    // — dieser eine Block faellt aus, der Rest wird gezaehlt.
                }
            }

            return result;
        }

        /// <summary>
        /// Doubling ']' keeps a name from closing the bracket early. For example, "a]b" becomes
        /// [a]]b]. Null turns into an empty name, which fails as SqlException and is caught.
        /// </summary>
        private static string Bezeichner(string name) =>
            (name ?? string.Empty).Replace("]", "]]");
    }
}
