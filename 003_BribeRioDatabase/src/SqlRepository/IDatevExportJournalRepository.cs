using BribeRio.SharedModels.Buchhaltung.Datev;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Zugriff auf das mandantenlokale DATEV-Export-Journal.
/// </summary>
public interface IDatevExportJournalRepository
{
    /// <summary>Meldet, ob der DATEV-Export dieses Mandanten bereit ist.</summary>
    Task<bool> IstBereitAsync(CancellationToken ct = default);

    /// <summary>Aktive Exports des Mandanten.</summary>
    Task<IReadOnlyList<DatevExportierterBeleg>> GetAktiveBelegeAsync(CancellationToken ct = default);

    /// <summary>Uebersicht aller protokollierten Stapel – aktive und zurueckgenommene.</summary>
    Task<IReadOnlyList<DatevStapelInfo>> GetStapelAsync(CancellationToken ct = default);

    /// <summary>Originalbytes eines historischen Stapels, fuer den Re-Download aus
    /// der Historie.</summary>
    Task<byte[]> GetDateiAsync(int stapelId, CancellationToken ct = default);

    /// <summary>Legt einen neuen Stapel zum Auftrag an.</summary>
    Task<DatevStapelAnlage> LegeStapelAnAsync(DatevStapelAuftrag auftrag, CancellationToken ct = default);

    /// <summary>Nimmt einen Stapel mit Grund und Benutzer zurueck.</summary>
    Task<bool> NimmStapelZurueckAsync(int stapelId, string grund, string benutzerName, CancellationToken ct = default);
}
