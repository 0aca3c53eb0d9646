/*
 * Declares access to dunning preparation per invoice and level plus the dunning settings. The five
 * abstract members must be implemented, while one-time creation and the two settings calls have
 * default bodies returning null or NichtVerfuegbar unless an implementation overrides them.
 */
using BribeRio.SharedModels.Mahnwesen;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Zugriff auf die Mahnvorbereitung je Rechnung und Stufe sowie auf die Mahneinstellungen.
/// Implementierungen ohne Einstellungen oder einmaliges Anlegen liefern NULL bzw. „nicht verfügbar".
/// </summary>
public interface IMahnVorbereitungRepository
{
    Task<bool> IstBereitAsync(CancellationToken ct = default);

    Task<IReadOnlyList<MahnVorbereitung>> GetAlleAsync(CancellationToken ct = default);

    Task<MahnVorbereitung> GetAsync(int rechnungId, int stufe, CancellationToken ct = default);

    Task<MahnVorbereitung> SetzeAktivAsync(int rechnungId, int stufe, bool aktiv, string bearbeitetVon,
                                           CancellationToken ct = default);

    Task<MahnVorbereitung> AendereAsync(MahnVorbereitung neu, int erwarteteVersion, CancellationToken ct = default);

    /// <summary>
    /// As a default interface member, this body is reachable only through an
    /// IMahnVorbereitungRepository reference, and it runs for any implementation that does not
    /// supply its own.
    /// </summary>
    public Task<MahnVorbereitung> LegeEinmaligAnAsync(int rechnungId, int stufe, bool aktivFuerNeueZeile,
                                                      string bearbeitetVon, CancellationToken ct = default) =>
        Task.FromResult<MahnVorbereitung>(null);

    public Task<MahnEinstellungen> LiesEinstellungenAsync(CancellationToken ct = default) =>
        Task.FromResult<MahnEinstellungen>(null);

    public Task<MahnEinstellungenSpeicherErgebnis> SpeichereEinstellungenAsync(MahnEinstellungen neu,
        int erwarteteVersion, string wer, CancellationToken ct = default) =>
        Task.FromResult(new MahnEinstellungenSpeicherErgebnis(MahnEinstellungenSpeicherArt.NichtVerfuegbar, null));
}
