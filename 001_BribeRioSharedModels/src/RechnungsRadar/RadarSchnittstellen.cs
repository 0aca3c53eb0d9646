/*
 * Contracts for fetching invoices: a browser driver, a document text reader, a portal step
 * decider, AI usage counters and an AI document judge. The types link up:
 * IRadarBrowser.LiesSeiteAsync yields the RadarPortalSeite that NaechsteAktionAsync takes, and the
 * RadarPortalAktion it returns is what FuehreAusAsync runs. A caller can therefore loop through
 * read, decide and act, then collect the files with NimmDownloadsAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.RechnungsRadar
{
    /// <summary>Steuert einen Browser für die Abholung aus Portalen.</summary>
    public interface IRadarBrowser
    {
        Task<RadarPortalSeite> LiesSeiteAsync(CancellationToken ct);

        Task FuehreAusAsync(RadarPortalAktion aktion, CancellationToken ct);

        Task<IReadOnlyList<RadarPortalDownload>> NimmDownloadsAsync(CancellationToken ct);

        Task<string> ScreenshotAsync(CancellationToken ct);

        Task<bool> WarteAufAnmeldungAsync(TimeSpan hoechstens, CancellationToken ct);

        Task VerwerfeDownloadAsync(RadarPortalDownload download, CancellationToken ct);
    }

    /// <summary>Liest den Text eines Dokuments.</summary>
    public interface IRadarDokumentLeser
    {
        /// <summary>
        /// Takes the raw bytes plus the file name; unlike the browser methods, the cancellation
        /// token is optional here.
        /// </summary>
        Task<RadarDokumentText> LiesAsync(byte[] daten, string dateiname, CancellationToken ct = default);
    }

    /// <summary>Entscheidet die nächste Aktion auf einer Portalseite.</summary>
    public interface IRadarPortalEntscheider
    {
        Task<RadarPortalAktion> NaechsteAktionAsync(RadarPortalSeite seite, RadarAbholung abholung, bool loginErlaubt, CancellationToken ct);
    }

    /// <summary>Verbrauch der KI-Aufrufe einer Portalabholung.</summary>
    public interface IRadarPortalVerbrauch
    {
        int KiAufrufe { get; }

        int EingabeTokens { get; }

        int AusgabeTokens { get; }
    }

    /// <summary>Beurteilt ein Dokument per KI.</summary>
    public interface IRadarUrteilsgeber
    {
        Task<RadarKiUrteil> BeurteileAsync(RadarKiAnfrage anfrage, CancellationToken ct = default);
    }
}
