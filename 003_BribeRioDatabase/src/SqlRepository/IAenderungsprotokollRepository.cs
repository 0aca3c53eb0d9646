/*
 * Declares one write and seven reads over different change-history sources: activity log, logger,
 * receipt history, stock movements, location history, incoming-goods history and complaint
 * history. All the readers share the same parameters (vonUtc, bisUtc, hoechstens, ct) and return a
 * read-only list. Every CancellationToken defaults to default, so callers can omit it.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Eingang;
using BribeRio.SharedModels.Reklamationen;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public interface IAenderungsprotokollRepository
    {
        /// <summary>
        /// Returns a bool that callers can check before writing activity entries.
        /// </summary>
        Task<bool> AktivitaetsprotokollBereitAsync(CancellationToken ct = default);
        Task SchreibeAktivitaetAsync(ActivityLog eintrag, CancellationToken ct = default);
        /// <summary>
        /// hoechstens caps the number of rows returned; the signature does not restrict the
        /// DateTime Kind of vonUtc and bisUtc.
        /// </summary>
        Task<IReadOnlyList<ActivityLog>> LiesAktivitaetenAsync(DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default);
        Task<IReadOnlyList<LoggerModel>> LiesLoggerAsync(DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default);
        Task<IReadOnlyList<BelegHistorie>> LiesBelegchronikAsync(DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default);
        Task<IReadOnlyList<Lagerbewegung>> LiesLagerbewegungenAsync(DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default);
        Task<IReadOnlyList<LagerplatzHistorie>> LiesLagerplatzHistorieAsync(DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default);
        Task<IReadOnlyList<EingangHistorie>> LiesEingangHistorieAsync(DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default);
        Task<IReadOnlyList<ReklamationHistorie>> LiesReklamationHistorieAsync(DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default);
    }
}
