/*
 * Persistence contract for the intake domain: service requests, delivery expectations, intake
 * processes with their positions, attachments and history. Every write takes an
 * EingangMutationskontext, while reads take only filters, ids or nothing. Each member is
 * asynchronous and accepts an optional CancellationToken. Updates of requests, expectations and
 * intakes also take an expected version, so a caller loads the object first and passes back the
 * version it read.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Eingang
{
    public interface IEingangRepository
    {
        /// <summary>
        /// Batch lookup of workshop release data, keyed by repair id, so that many repairs can be
        /// resolved in one call.
        /// </summary>
        Task<IReadOnlyDictionary<int, WerkstattfreigabeDaten>> GetWerkstattfreigabeDatenAsync(IReadOnlyCollection<int> reparaturIds, CancellationToken ct = default);

        Task<IReadOnlyList<Serviceanfrage>> GetServiceanfragenAsync(ServiceanfrageFilter filter, CancellationToken ct = default);
        Task<Serviceanfrage> AddServiceanfrageAsync(Serviceanfrage anfrage, EingangMutationskontext mutation, CancellationToken ct = default);
        /// <summary>
        /// expectedVersion is passed separately from the changed object and is meant to be the
        /// version the caller last read.
        /// </summary>
        Task<Serviceanfrage> UpdateServiceanfrageAsync(Serviceanfrage anfrage, long expectedVersion, EingangMutationskontext mutation, CancellationToken ct = default);

        Task<IReadOnlyList<Eingangserwartung>> GetEingangserwartungenAsync(EingangserwartungFilter filter, CancellationToken ct = default);
        Task<Eingangserwartung> AddEingangserwartungAsync(Eingangserwartung erwartung, EingangMutationskontext mutation, CancellationToken ct = default);
        Task<Eingangserwartung> UpdateEingangserwartungAsync(Eingangserwartung erwartung, long expectedVersion, EingangMutationskontext mutation, CancellationToken ct = default);

        /// <summary>
        /// A single intake comes back as an EingangAggregate, while the filtered list returns only
        /// the process objects.
        /// </summary>
        Task<EingangAggregate> GetEingangAsync(int eingangId, CancellationToken ct = default);
        Task<IReadOnlyList<Eingangsvorgang>> GetEingaengeAsync(EingangFilter filter, CancellationToken ct = default);
        /// <summary>
        /// Creation is named idempotent, takes a dedicated request rather than an entity, and
        /// returns the whole aggregate.
        /// </summary>
        Task<EingangAggregate> CreateEingangIdempotentAsync(EingangAnlageRequest request, EingangMutationskontext mutation, CancellationToken ct = default);
        Task<Eingangsvorgang> UpdateEingangAsync(Eingangsvorgang eingang, long expectedVersion, EingangMutationskontext mutation, CancellationToken ct = default);
        /// <summary>
        /// Cancel, reactivate and delete each take their own request object instead of the entity;
        /// delete returns nothing.
        /// </summary>
        Task<Eingangsvorgang> StorniereEingangAsync(EingangStornoRequest request, EingangMutationskontext mutation, CancellationToken ct = default);
        Task<Eingangsvorgang> ReaktiviereEingangAsync(EingangReaktivierungRequest request, EingangMutationskontext mutation, CancellationToken ct = default);
        Task LoescheEingangAsync(EingangLoeschRequest request, EingangMutationskontext mutation, CancellationToken ct = default);

        /// <summary>
        /// Each position-level change has its own request type and returns the changed position.
        /// </summary>
        Task<Eingangsposition> OrdnePositionServiceZuAsync(EingangPositionServiceZuordnungRequest request, EingangMutationskontext mutation, CancellationToken ct = default);
        Task<Eingangsposition> SetzeZustandAsync(EingangPositionZustandRequest request, EingangMutationskontext mutation, CancellationToken ct = default);
        Task<Eingangsposition> SetzeWerkstattbereitAsync(EingangWerkstattbereitRequest request, EingangMutationskontext mutation, CancellationToken ct = default);
        Task<Eingangsposition> UebergibAnWerkstattAsync(EingangWerkstattUebergabeRequest request, EingangMutationskontext mutation, CancellationToken ct = default);
        /// <summary>Gezielte, chronologische Nachbearbeitung (nicht idempotent).</summary>
        Task<EingangAggregate> NachbearbeiteEingangAsync(EingangNachbearbeitungRequest request, EingangMutationskontext mutation, CancellationToken ct = default);
        /// <summary>
        /// Positions can be fetched by source document id, all at once, or only those with
        /// deviations.
        /// </summary>
        Task<IReadOnlyList<Eingangsposition>> GetPositionenZuQuelleAsync(int quelleDokumentId, CancellationToken ct = default);
        Task<IReadOnlyList<Eingangsposition>> GetAllePositionenAsync(CancellationToken ct = default);
        Task<IReadOnlyList<Eingangsposition>> GetAbweichungPositionenAsync(CancellationToken ct = default);

        /// <summary>
        /// Attachments are looked up by owner kind plus id, because an owner may be either a
        /// process or a position.
        /// </summary>
        Task<IReadOnlyList<Eingangsanhang>> GetAnhaengeAsync(EingangAnhangOwnerTyp ownerTyp, int ownerId, CancellationToken ct = default);
        Task<Eingangsanhang> AddAnhangAsync(Eingangsanhang anhang, EingangMutationskontext mutation, CancellationToken ct = default);
        Task DeleteAnhangAsync(int anhangId, EingangMutationskontext mutation, CancellationToken ct = default);

        /// <summary>
        /// History is read per object kind and id, using the kinds listed in
        /// EingangHistorieObjektTyp.
        /// </summary>
        Task<IReadOnlyList<EingangHistorie>> GetHistorieAsync(EingangHistorieObjektTyp objektTyp, int objektId, CancellationToken ct = default);
    }
}
