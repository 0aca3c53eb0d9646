/*
 * Two query repositories for the analysis module: one takes a structured query and view, the other
 * takes a ready SQL string and also provides the view schema.
 */
using BribeRio.Database.Analyse.Ki;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public interface IAnalyseKiAbfrageRepository
    {
        /// <summary>
        /// Takes firmaId and a filter description together with the query and view, and returns an
        /// AnalyseKiTabelle.
        /// </summary>
        Task<AnalyseKiTabelle> AbfragenAsync(AnalyseKiAbfrage abfrage, AnalyseKiAnsicht ansicht, string filterBeschreibung, int firmaId, CancellationToken ct = default);
    }

    public interface IAnalyseKiSqlAbfrageRepository
    {
        /// <summary>
        /// Takes the SQL as finished text, together with the same filter description and firmaId as
        /// the structured query.
        /// </summary>
        Task<AnalyseKiSqlErgebnis> AbfragenAsync(string finalesSql, string filterBeschreibung, int firmaId, CancellationToken ct = default);
        /// <summary>
        /// Returns the view schemas with no parameters other than the token.
        /// </summary>
        Task<IReadOnlyList<AnalyseKiSqlViewSchema>> SchemaAsync(CancellationToken ct = default);
    }
}
