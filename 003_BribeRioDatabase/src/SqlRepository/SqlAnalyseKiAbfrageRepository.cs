using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.Database.Analyse.Ki;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Auswertungs-Repository für die Analyse-Oberfläche. Erzeugt ausschließlich aus der strukturierten Abfrage
    /// ein parametrisiertes SELECT (AnalyseKiSqlCompiler) und führt es über die übergebene
    /// Verbindungsfabrik aus – je Auswertung wird eine eigene Verbindung erzeugt
    /// und nach Verwendung wieder freigegeben.
    /// Kein O/R-Mapping; Lese-Repository.
    /// </summary>
    public sealed class SqlAnalyseKiAbfrageRepository : IAnalyseKiAbfrageRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;

        /// <summary>connectionFactory: liefert je Aufruf eine eigene Verbindung.</summary>
        public SqlAnalyseKiAbfrageRepository(Func<SqlConnection> connectionFactory)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }


        /// <summary>
        /// Führt die strukturierte Abfrage gegen die Datenbank aus und liefert das geflattete Ergebnis.
        /// Wirft bei Fehlern eine Ausnahme.
        /// </summary>
        public async Task<AnalyseKiTabelle> AbfragenAsync(AnalyseKiAbfrage abfrage, AnalyseKiAnsicht ansicht, string filterBeschreibung, int firmaId, CancellationToken ct = default)
        {
            // The query is compiled before any connection is created, so a query that fails to
            // compile never opens one.
            var kompilat = AnalyseKiSqlCompiler.Kompiliere(abfrage, ansicht, firmaId);
            // Created outside the try, so a failing factory leaves nothing to dispose; once
            // created, the finally disposes the connection even if OpenAsync fails.
            var con = _connectionFactory();

            try
            {
                await con.OpenAsync(ct);
                using var cmd = con.CreateCommand();
                cmd.CommandText = kompilat.Sql;
                // Timeout in seconds; ct can cancel earlier.
                cmd.CommandTimeout = 15;

                foreach (var (name, wert) in kompilat.Parameter)
                    cmd.Parameters.AddWithValue(name, wert);

                   var spalten = new List<string>();
                   var zeilen = new List<IReadOnlyList<object>>();

                using var reader = await cmd.ExecuteReaderAsync(ct);
               // Column names are read before any row, so an empty result still carries its
               // columns.
               for (var i = 0; i < reader.FieldCount; i++)
                     spalten.Add(reader.GetName(i));

                  while (await reader.ReadAsync(ct))
                  {
                        // A new array per row, because every row is kept in the result.
                        var zeile = new object[reader.FieldCount];
                        for (var i = 0; i < reader.FieldCount; i++)
                             zeile[i] = await reader.IsDBNullAsync(i, ct) ? null : reader.GetValue(i);
                        zeilen.Add(zeile);
                    }

                 return new AnalyseKiTabelle
                 {
                     Quelle = ansicht.Name,
                     Spalten = spalten,
                     Zeilen = zeilen,
                     Stand = DateTime.Now,
                     FilterBeschreibung = filterBeschreibung
                 };
            }
            finally
            {
                if (con != null)
                    await con.DisposeAsync();
            }
        }
    }
}
