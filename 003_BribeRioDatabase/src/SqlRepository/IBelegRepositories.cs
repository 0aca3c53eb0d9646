/*
 * Four repositories for receipts. The first one tracks requests through draft, sent, follow-up,
 * reminder, reply and done; the others cover attachments per document, versioned layout settings
 * stored as JSON text, and condition blocks grouped by DokumentArt.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Beleg;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public interface IBelegAnforderungRepository
    {
        /// <summary>
        /// Returns a BelegAnforderungStand for requests sent since the given time.
        /// </summary>
        Task<BelegAnforderungStand> GesendeteSeitAsync(DateTime ab, CancellationToken ct = default);
        /// <summary>
        /// Looks up a request by its draft key string.
        /// </summary>
        Task<BelegAnforderung> ZumEntwurfAsync(string entwurfSchluessel, CancellationToken ct = default);
        /// <summary>
        /// Returns a long, which matches the type of the id taken by the status methods that
        /// follow.
        /// </summary>
        Task<long> AnlegenAsync(BelegAnforderung neu, CancellationToken ct = default);
        Task<bool> GesendetAsync(long id, BelegAnforderungVersand versand, CancellationToken ct = default);
        /// <summary>
        /// Takes a number of days and a nullable date for the follow-up.
        /// </summary>
        Task<bool> NachfassenSetzenAsync(long id, int tage, DateTime? am, CancellationToken ct = default);
        Task<IReadOnlyList<BelegAnforderung>> FaelligAsync(DateTime bisTag, CancellationToken ct = default);
        /// <summary>
        /// Returns a bool and takes a message id and the current time; ErinnerungFreigebenAsync
        /// takes the same id and an error text.
        /// </summary>
        Task<bool> ErinnerungBeanspruchenAsync(long id, string messageId, DateTime jetzt, CancellationToken ct = default);
        Task ErinnerungFreigebenAsync(long id, string fehler, CancellationToken ct = default);
        Task<bool> BeantwortetAsync(long id, BelegAnforderungAntwort antwort, CancellationToken ct = default);
        Task<bool> ErledigtAsync(long id, string grund, DateTime am, CancellationToken ct = default);
        /// <summary>
        /// Filters by account id, message ids, senders and a start time.
        /// </summary>
        Task<IReadOnlyList<BelegAnforderungAntwort>> AntwortenAsync(int kontoId, IReadOnlyCollection<string> messageIds, IReadOnlyCollection<string> absender, DateTime ab, CancellationToken ct = default);
        /// <summary>
        /// Uses IReadOnlySet, which exists only from .NET 5 on.
        /// </summary>
        Task<IReadOnlySet<int>> OffeneUmsaetzeAsync(IReadOnlyCollection<int> umsatzIds, CancellationToken ct = default);
        /// <summary>
        /// Returns an int for drafts older than the given time.
        /// </summary>
        Task<int> AlteEntwuerfeLoeschenAsync(DateTime vor, CancellationToken ct = default);
    }

    public interface IBelegAnhangRepository
    {
        Task<BelegAnhang> InsertAsync(BelegAnhang anhang);
        Task<IReadOnlyList<BelegAnhang>> ListByDokumentAsync(int dokumentId);
        Task DeleteAsync(int id);
    }

    public interface IBelegGestaltungRepository
    {
        Task<BelegGestaltungStand> LiesAlleAsync(CancellationToken ct = default);
        /// <summary>
        /// Takes an area name, JSON text, the version the caller expects and who is writing, and
        /// returns a result object instead of throwing a type-specific value.
        /// </summary>
        Task<BelegGestaltungSpeicherErgebnis> SchreibeAsync(string bereich, string datenJson, int erwarteteVersion, string wer, CancellationToken ct = default);
    }

    public interface IBelegKonditionenRepository
    {
        /// <summary>
        /// LadeAlleAsync and LadeAktiveAsync both filter by DokumentArt and return mutable lists.
        /// </summary>
        Task<List<BelegKonditionsBaustein>> LadeAlleAsync(DokumentArt art);
        Task<List<BelegKonditionsBaustein>> LadeAktiveAsync(DokumentArt art);
        Task<BelegKonditionsBaustein> AnlegenAsync(BelegKonditionsBaustein baustein);
        Task<BelegKonditionsBaustein> AktualisierenAsync(BelegKonditionsBaustein baustein);
        Task LoeschenAsync(int id);
        /// <summary>
        /// Returns an int and takes a DokumentArt.
        /// </summary>
        Task<int> VorlagenAnlegenWennLeerAsync(DokumentArt art);
    }
}
