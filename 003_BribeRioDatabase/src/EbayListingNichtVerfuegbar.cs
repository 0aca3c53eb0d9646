/*
 * Stands in for the central eBay listing store when a database has none, as one shared, field-free
 * instance. Only the readiness checks IstBereitAsync and AngebotsvorlagenBereitAsync, plus the
 * Ziel property, answer without error. Every other member throws the InvalidOperationException
 * built by Fehlt. A caller that checks readiness first can therefore skip every call that would
 * throw.
 */
using System.Runtime.CompilerServices;

using BribeRio.SharedModels.Ebay;

namespace BribeRio.Database;

/// <summary>Fehlt die zentrale Ablage der Angebote, bleibt diese Stelle leer.</summary>
public sealed class EbayListingNichtVerfuegbar : IEbayListingRepository
{
    /// <summary>
    /// The private constructor makes Instanz the only object of this type.
    /// </summary>
    private EbayListingNichtVerfuegbar()
    {
    }

    /// <summary>
    /// Sharing one instance is harmless because the class keeps no state.
    /// </summary>
    public static readonly EbayListingNichtVerfuegbar Instanz = new();

    /// <summary>Auf dieser Stelle kommt nichts an — sichtbar bleibt es nur beim Verlangen der Ablage.</summary>
    private static InvalidOperationException Fehlt() =>
        new("Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht verfügbar.");

    public string Ziel => "";
    /// <summary>
    /// Returns an already completed false, so readiness can be probed here without catching
    /// anything.
    /// </summary>
    public Task<bool> IstBereitAsync(CancellationToken ct = default) => Task.FromResult(false);
    /// <summary>
    /// These members are not async, so the throw happens at the moment of the call, before any Task
    /// exists. A try block only catches it if the call itself, not just the await, is inside it.
    /// </summary>
    public Task<DateTime> ServerzeitAsync(CancellationToken ct = default) => throw Fehlt();
    public Task<IReadOnlyList<EbayAngebotZeileModel>> AngeboteAsync(bool mitAusgeblendeten, CancellationToken ct = default) => throw Fehlt();
    public Task<EbayAngebotZeileModel?> AngebotAsync(Guid id, CancellationToken ct = default) => throw Fehlt();

    /// <summary>
    /// Writes, replacements, deletions and clean-up all throw, so nothing is stored or removed
    /// here.
    /// </summary>
    public Task<IReadOnlyList<EbayAngebotSchreibergebnis>> AngeboteSpeichernAsync(IReadOnlyList<EbayAngebotSchreibauftrag> zeilen, bool uebernahme, string? arbeitsplatz, CancellationToken ct = default) => throw Fehlt();
    public Task<EbayLiveErsetzenErgebnis> LiveErsetzenAsync(EbayLiveErsetzenAuftrag auftrag, string? arbeitsplatz, CancellationToken ct = default) => throw Fehlt();
    public Task<EbayAngebotLoeschergebnis> AngebotLoeschenAsync(Guid id, int? erwarteteVersion, CancellationToken ct = default) => throw Fehlt();
    public Task<EbayAufraeumErgebnis> AufraeumenAsync(CancellationToken ct = default) => throw Fehlt();

    public Task<DateTime?> LetzterAbgleichUtcAsync(CancellationToken ct = default) => throw Fehlt();
    public Task<EbayWerkzeugEinstellungenModel> EinstellungenAsync(CancellationToken ct = default) => throw Fehlt();
    public Task<EbayEinstellungenSchreibergebnis> EinstellungenSpeichernAsync(string datenJson, int erwarteteVersion, CancellationToken ct = default) => throw Fehlt();
    public Task<IReadOnlyList<EbayHerstellerModel>> HerstellerAsync(CancellationToken ct = default) => throw Fehlt();
    public Task<EbayHerstellerSchreibergebnis> HerstellerSpeichernAsync(EbayHerstellerModel hersteller, int erwarteteVersion, CancellationToken ct = default) => throw Fehlt();
    public Task HerstellerLoeschenAsync(string schluessel, CancellationToken ct = default) => throw Fehlt();

    /// <summary>
    /// A read from the memory store throws instead of returning null, so a missing store cannot be
    /// mistaken for an empty or expired entry.
    /// </summary>
    public Task<string?> GedaechtnisLesenAsync(string schluessel, TimeSpan hoechstensAlt, CancellationToken ct = default) => throw Fehlt();
    public Task GedaechtnisSchreibenAsync(string schluessel, string datenJson, CancellationToken ct = default) => throw Fehlt();

    public Task<EbayAngebotProtokollModel> ProtokollSchreibenAsync(EbayAngebotProtokollModel eintrag, CancellationToken ct = default) => throw Fehlt();
    public Task<IReadOnlyList<EbayAngebotProtokollModel>> ProtokollAsync(int hoechstens, CancellationToken ct = default) => throw Fehlt();
    public Task<(int Angebote, int Gedaechtnis)> FehlendesUebernehmenAsync(IReadOnlyList<EbayAngebotProtokollModel> protokoll, IReadOnlyDictionary<string, string>? gedaechtnis, CancellationToken ct = default) => throw Fehlt();

    /// <summary>
    /// Setting, releasing or listing editor locks throws as well, so no lock is ever taken or
    /// reported.
    /// </summary>
    public Task<IReadOnlyList<EbayEditorSperre>> EditorSperreSetzenAsync(Guid angebotId, Guid sitzung, string arbeitsplatz, string benutzer, TimeSpan dauer, CancellationToken ct = default) => throw Fehlt();
    public Task EditorSperreLoesenAsync(Guid angebotId, Guid sitzung, CancellationToken ct = default) => throw Fehlt();
    public Task<IReadOnlyList<EbayEditorSperre>> FremdeEditorSperrenAsync(Guid sitzung, CancellationToken ct = default) => throw Fehlt();

    /// <summary>
    /// Template readiness is checked separately from IstBereitAsync, and it also answers false
    /// without throwing.
    /// </summary>
    public Task<bool> AngebotsvorlagenBereitAsync(CancellationToken ct = default) => Task.FromResult(false);
    public Task<IReadOnlyList<EbayAngebotsvorlageModel>> AngebotsvorlagenAsync(CancellationToken ct = default) => throw Fehlt();
    public Task<EbayAngebotsvorlageSchreibergebnis> AngebotsvorlageSpeichernAsync(EbayAngebotsvorlageModel vorlage, int erwarteteVersion, CancellationToken ct = default) => throw Fehlt();
    public Task<EbayAngebotsvorlageLoeschergebnis> AngebotsvorlageLoeschenAsync(Guid id, int erwarteteVersion, CancellationToken ct = default) => throw Fehlt();
}
