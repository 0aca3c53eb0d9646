/*
 * Builds the OSS view of a partial invoice from IBribeRioDatabase: payments on Abschlagsrechnungen
 * in a period, payments per document, single documents, and the Abschläge and final invoice that
 * share one base document. VorgangAsync follows document links in two hops, first from the given
 * document to its base (with a snapshot fallback), then from that base back to every Abschlag and
 * Schluss document linked to it. Null results from the database are replaced by empty lists or
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Abrechnung;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database
{
    /// <summary>
    /// Die OSS-Sicht auf eine Teilrechnung: die Abschlagsrechnungen einer
    /// Teilrechnung, ihr Schlussdokument und die dokumentgenau zugeordneten Zahlungen.
    /// Die Klasse ist der Adapter von <see cref="IBribeRioDatabase"/> auf
    /// <see cref="IOssTeilrechnungsQuelle"/>.
    /// </summary>
    public sealed class OssTeilrechnungsQuelle : IOssTeilrechnungsQuelle
    {
        /// <summary>
        /// All queries go through the Dokumente and DokumentLinks repositories of this shared
        /// database object.
        /// </summary>
        private readonly IBribeRioDatabase _db;

        public OssTeilrechnungsQuelle(IBribeRioDatabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// The period bounds are passed to the query unchanged, and a null result is returned as an
        /// empty list.
        /// </summary>
        public async Task<IReadOnlyList<ZahlungseingangModel>> AbschlagsZahlungenImZeitraumAsync(
            DateTime von, DateTime bisExklusiv, CancellationToken ct = default)
        {
            // Bewusst KEINE neue Abfrage: GetZahlungseingaengeZuBelegartImZeitraumAsync
            // liefert die Zahlungseingänge zu Abschlagsrechnungen im Zeitraum.
            return await _db.Dokumente.GetZahlungseingaengeZuBelegartImZeitraumAsync(
                "Abschlagsrechnung", von, bisExklusiv).ConfigureAwait(false)
                ?? new List<ZahlungseingangModel>();
        }



        public async Task<IReadOnlyDictionary<int, List<ZahlungseingangModel>>> ZahlungenAsync(
            IReadOnlyCollection<int> dokumentIds, CancellationToken ct = default)
        {
            // Null input counts as empty, and non-positive and duplicate ids are dropped, so {5,
            // 0, 5, -1, 7} becomes [5, 7].
            var ids = (dokumentIds ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            // With no valid id the database is not queried at all.
            if (ids.Count == 0) return new Dictionary<int, List<ZahlungseingangModel>>();

            return await _db.Dokumente.GetZahlungseingaengeZuDokumentenAsync(ids)
                       .ConfigureAwait(false)
                   ?? new Dictionary<int, List<ZahlungseingangModel>>();
        }

        /// <summary>
        /// Passes the id straight to the repository without checking it.
        /// </summary>
        public Task<Dokument> BelegAsync(int dokumentId, CancellationToken ct = default)
            => _db.Dokumente.GetDokumentByIdAsync(dokumentId);

        public async Task<OssTeilrechnungsVorgang> VorgangAsync(Dokument teilrechnung, CancellationToken ct = default)
        {
            if (teilrechnung == null) throw new ArgumentNullException(nameof(teilrechnung));

            // The company of the open database wins, and the document's own FirmaID is used only
            // when no FirmenModel is loaded.
            int firmaId = _db.FirmenModel?.Id ?? teilrechnung.FirmaID;

            // 1. Von der AbschlagsRechnung oder Schlussrechnung zur Basisrechnung (m:1)
            int? basisId = ((await _db.DokumentLinks.GetLinksForDokumentsAsync(
                firmaId, new List<int> { teilrechnung.ID }).ConfigureAwait(false))
                ?? new List<DokumentLink>())
                .Where(l => l.FromDokumentId == teilrechnung.ID && (IstLink(l, LinkAbschlag) || IstLink(l, LinkSchluss)))
                .Select(l => (int?)l.ToDokumentId)
                .FirstOrDefault();

            // Fallback über die im Abschlagsrechnungs-Snapshot gespeicherte Basisdokument-ID,
            // falls kein Link gefunden wurde.
            if (basisId == null &&
                teilrechnung.AbschlagsrechnungSnapshot?.BasisdokumentId is { } snapBasis &&
                snapBasis > 0 &&
                snapBasis <= int.MaxValue)
            {
                // The snapshot id is only taken when it is positive and not above int.MaxValue, so
                // this cast cannot overflow.
                basisId = (int)snapBasis;
            }

            // Keine Basisrechnung gefunden: nur das genannte Dokument wird nach seinem
            // Typ als Abschlag oder (wenn wirksam) als Schluss gewertet.
            if (basisId == null)
            {
                // BasisDokumentId stays null here, and a Schluss-type document that is not wirksam
                // leaves Schluss null.
                return new OssTeilrechnungsVorgang
                {
                    Abschlaege = OssTeilrechnungErfassung.IstAbschlag(teilrechnung.DokumentTyp)
                                 ? new[] { teilrechnung } : Array.Empty<Dokument>(),
                    Schluss = OssTeilrechnungErfassung.IstSchluss(teilrechnung.DokumentTyp)
                              && AbrechnungsRechner.IstWirksam(teilrechnung)
                                 ? teilrechnung : null,
                };
            }

            // Cancellation is first checked after the base document has been resolved.
            ct.ThrowIfCancellationRequested();

            // 2. Die Links der Basisrechnung.
            List<DokumentLink> links = (await _db.DokumentLinks.GetLinksForDokumentsAsync(
                firmaId, new List<int> { basisId.Value }).ConfigureAwait(false))
                ?? new List<DokumentLink>();

            // 3. Die Belege, die als Abschlagsrechnung an die Basisrechnung gebunden sind.
            //    Die Teilrechnung selbst wird nicht erneut geladen.
            var abschlaege = new List<Dokument>();
            // Only links that point to this base and carry the Abschlag type count, and Distinct
            // keeps a source document from being loaded twice when several links share it.
            foreach (int vonId in links.Where(l => l.ToDokumentId == basisId.Value && IstLink(l, LinkAbschlag))
                                       .Select(l => l.FromDokumentId).Distinct())
            {
                ct.ThrowIfCancellationRequested();
                // The passed teilrechnung is reused instead of being reloaded, and ids the
                // repository cannot resolve are skipped.
                Dokument abschlagModel = vonId == teilrechnung.ID ? teilrechnung : await _db.Dokumente.GetDokumentByIdAsync(vonId).ConfigureAwait(false);
                if (abschlagModel != null) abschlaege.Add(abschlagModel);
            }

            // Schlussrechnung: die erste wirksame wird genommen.
            Dokument schluss = null;
            // Schluss candidates are tried in link order, and documents after the first wirksam
            // one are never loaded.
            foreach (int vonId in links.Where(l => l.ToDokumentId == basisId.Value && IstLink(l, LinkSchluss))
                                       .Select(l => l.FromDokumentId).Distinct())
            {
                ct.ThrowIfCancellationRequested();
                Dokument schlussModel = vonId == teilrechnung.ID ? teilrechnung : await _db.Dokumente.GetDokumentByIdAsync(vonId).ConfigureAwait(false);
                if (AbrechnungsRechner.IstWirksam(schlussModel))
                {
                    schluss = schlussModel;
                    break;
                }
            }

            // The Abschläge are ordered by Datum first, so two with the same date are ordered by
            // Nr.
            return new OssTeilrechnungsVorgang
            {
                BasisDokumentId = basisId.Value,
                Abschlaege = abschlaege.OrderBy(a => a.Datum).ThenBy(a => a.Nr).ToList(),
                Schluss = schluss,
            };
        }

        /// <summary>Prüft, ob ein Link dem genannten Typ entspricht.</summary>
        private static bool IstLink(DokumentLink l, string typ)
            => string.Equals((l.LinkType ?? string.Empty).Trim(), typ, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Link types are compared as enum names through IstLink, which trims and ignores case, so
        /// " abschlagsrechnungtobasisdokument " also matches.
        /// </summary>
        private static readonly string LinkAbschlag = DokumentLinkType.AbschlagsrechnungToBasisDokument.ToString();
        private static readonly string LinkSchluss = DokumentLinkType.SchlussrechnungToBasisDokument.ToString();
    }
}
