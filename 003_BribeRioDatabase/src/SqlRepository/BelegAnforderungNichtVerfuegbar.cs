/*
 * Stands in for the Beleg-Anforderung repository while this database has no such store, holding no
 * state and shared through the one Instanz object. Reading methods answer with neutral values:
 * NichtEingerichtet for the sent status, null for a draft, empty lists, an empty set, or zero
 * deleted drafts. Methods that would create or change a request throw
 * BelegAnforderungNichtEingerichtetException instead, so callers learn of the missing setup rather
 * than getting a plain false.
 */
using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Beleg-Anforderungen, solange es sie in dieser Datenbank nicht gibt:
/// Lesen liefert nichts, Schreiben wird abgewiesen.
/// </summary>
public sealed class BelegAnforderungNichtVerfuegbar : IBelegAnforderungRepository
{
    /// <summary>Der geteilte, zustandslose Schalter.</summary>
    public static BelegAnforderungNichtVerfuegbar Instanz { get; } =
        new BelegAnforderungNichtVerfuegbar();

    /// <summary>
    /// Private, so Instanz stays the only object; it has no fields, so any number of callers can
    /// share it.
    /// </summary>
    private BelegAnforderungNichtVerfuegbar()
    {
    }

    /// <summary>
    /// Antwortet immer mit <see cref="BelegAnforderungStand.NichtEingerichtet"/>.
    /// </summary>
    public Task<BelegAnforderungStand> GesendeteSeitAsync(
		DateTime ab, CancellationToken ct = default) =>
		Task.FromResult(BelegAnforderungStand.NichtEingerichtet);

	/// <summary>Ohne Einrichtung gibt es auch keinen Entwurf.</summary>
	public Task<BelegAnforderung?> ZumEntwurfAsync(
		string entwurfSchluessel, CancellationToken ct = default) =>
		Task.FromResult<BelegAnforderung?>(null);

	/// <summary>Ohne Einrichtung wird nie angelegt.</summary>
	public Task<long> AnlegenAsync(
		BelegAnforderung neu, CancellationToken ct = default) =>
		throw new BelegAnforderungNichtEingerichtetException();

	/// <summary>
	/// These methods are not async, so the exception is thrown at the call itself, before any task
	/// exists to await.
	/// </summary>
	public Task<bool> GesendetAsync(
		long id, BelegAnforderungVersand versand, CancellationToken ct = default) =>
		throw new BelegAnforderungNichtEingerichtetException();

	public Task<bool> NachfassenSetzenAsync(
		long id, int tage, DateTime? am, CancellationToken ct = default) =>
		throw new BelegAnforderungNichtEingerichtetException();

	/// <summary>
	/// Every bisTag yields an empty array, so a loop over due requests does nothing.
	/// </summary>
	public Task<IReadOnlyList<BelegAnforderung>> FaelligAsync(
		DateTime bisTag, CancellationToken ct = default) =>
		Task.FromResult<IReadOnlyList<BelegAnforderung>>(
			Array.Empty<BelegAnforderung>());

	/// <summary>
	/// Throws instead of returning false, so the missing setup shows up as an exception and not as
	/// a failed claim.
	/// </summary>
	public Task<bool> ErinnerungBeanspruchenAsync(
		long id, string messageId, DateTime jetzt, CancellationToken ct = default) =>
		throw new BelegAnforderungNichtEingerichtetException();

	public Task ErinnerungFreigebenAsync(
		long id, string? fehler, CancellationToken ct = default) =>
		throw new BelegAnforderungNichtEingerichtetException();

	public Task<bool> BeantwortetAsync(
		long id, BelegAnforderungAntwort antwort, CancellationToken ct = default) =>
		throw new BelegAnforderungNichtEingerichtetException();

	/// <summary>
	/// All filters are ignored: any kontoId, message ids, senders or start date give an empty list.
	/// </summary>
	public Task<IReadOnlyList<BelegAnforderungAntwort>> AntwortenAsync(
		int kontoId,
		IReadOnlyCollection<string> messageIds,
		IReadOnlyCollection<string> absender,
		DateTime ab,
		CancellationToken ct = default) =>
		Task.FromResult<IReadOnlyList<BelegAnforderungAntwort>>(
			Array.Empty<BelegAnforderungAntwort>());

	public Task<bool> ErledigtAsync(
		long id, string grund, DateTime am, CancellationToken ct = default) =>
		throw new BelegAnforderungNichtEingerichtetException();

	/// <summary>
	/// Returns a fresh empty set on each call; for umsatzIds 4 and 7, neither comes back as open.
	/// </summary>
	public Task<IReadOnlySet<int>> OffeneUmsaetzeAsync(
		IReadOnlyCollection<int> umsatzIds, CancellationToken ct = default) =>
		Task.FromResult<IReadOnlySet<int>>(new HashSet<int>());

	/// <summary>Ohne Einrichtung gibt es keine Entwuerfe, die zu raeumen waeren.</summary>
	public Task<int> AlteEntwuerfeLoeschenAsync(
		DateTime vor, CancellationToken ct = default) =>
		Task.FromResult(0);
}
