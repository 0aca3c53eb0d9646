// Modul Kalender-KI: Aktionen-Abstraktion für Ausführung.

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.Kalender.Ki;

/// <summary>
/// Abstraction for the actions of the calendar assistant: permissions, lookups and applying
/// suggestions.
/// </summary>
public interface IKalenderKiAktionen
{
    /// <summary>
    /// Guid, unlike the int ids used for appointments and documents.
    /// </summary>
    Guid AktuellerBenutzer { get; }
    /// <summary>
    /// The permission flags are plain properties and can be checked before AnwendenAsync is called.
    /// </summary>
    bool DarfAnlegen { get; }
    bool DarfBearbeiten { get; }
    bool DarfLoeschen { get; }

    Task<IReadOnlyList<KalenderKiNameId>> KategorienAsync(CancellationToken ct);
    /// <summary>
    /// Returns a list of name/id pairs; several hits are possible, so callers must choose one.
    /// </summary>
    Task<IReadOnlyList<KalenderKiNameId>> KundenSuchenAsync(string name, CancellationToken ct);
    /// <summary>
    /// Nullable: the id may match no appointment.
    /// </summary>
    Task<KalenderTermin?> TerminLadenAsync(int terminId, CancellationToken ct);
    Task AnwendenAsync(KalenderKiVorschlag vorschlag, CancellationToken ct);

    /// <summary>Sucht Belege nach Nummer und/oder Kundenname.</summary>
    Task<IReadOnlyList<KalenderKiBelegTreffer>> BelegeSuchenAsync(string nummer, string kundeName, string typ, CancellationToken ct);

    /// <summary>Offene Rechnungen — optional auf einen Kunden gefiltert.</summary>
    Task<IReadOnlyList<KalenderKiBelegTreffer>> OffeneRechnungenAsync(string kundeName, CancellationToken ct);

    /// <summary>Abwesenheiten im Zeitraum.</summary>
    Task<IReadOnlyList<KalenderKiAbwesenheit>> AbwesenheitenAsync(DateTime von, DateTime bis, CancellationToken ct);

    /// <summary>Legt die Kalender-Kategorie falls nötig an und liefert die ID.</summary>
    Task<int> KategorieSicherstellenAsync(string name, CancellationToken ct);

    /// <summary>Öffnet einen Beleg (Dokument).</summary>
    Task OeffneBelegAsync(int dokumentId, CancellationToken ct);
}
