using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

/// <summary>Der Stand der Vertrags-Abteilung: was vorhanden ist, frisch geholt.</summary>
public sealed class VertraegeStand
{
    /// <summary>Ist das Ziel-System eingerichtet (Tabellen nach Migration 323 vorhanden)?</summary>
    public bool Eingerichtet { get; init; }

    /// <summary>Die angelegten Verträge (leer, solange kein Vertrag angelegt ist – eine leere,
    /// eingerichtete Datenbank ist gültig).</summary>
    public IReadOnlyList<Vertrag> Vertraege { get; init; } = Array.Empty<Vertrag>();

    /// <summary>Die bestehenden Docnummer-Verknüpfungen.</summary>
    public IReadOnlyList<VertragBelegZuordnung> Zuordnungen { get; init; } = Array.Empty<VertragBelegZuordnung>();

    /// <summary>Die leere „nicht eingerichtet“-Vorgabe (vgl. <see cref="VertraegeNichtVerfuegbar"/>).</summary>
    public static VertraegeStand NichtEingerichtet { get; } = new() { Eingerichtet = false };
}

/// <summary>
/// Die „Vertrags-Abteilung“ ist im Ziel-System nicht eingerichtet (Migration 323 fehlt).
/// Eigene Ausnahme statt einer Meldung aus tiefem Tabellen-Fehler – die GUI zeigt genau, woran es liegt.
/// </summary>
public sealed class VertraegeNichtEingerichtetException : Exception
{
    /// <summary>
    /// innen is optional; the message names the missing migration so the user sees the cause
    /// directly.
    /// </summary>
    public VertraegeNichtEingerichtetException(Exception? innen = null)
        : base("Abos & Verträge sind in dieser Datenbank nicht eingerichtet (Migration 323 fehlt).", innen) { }
}

/// <summary>
/// Laufzeit-Automatik in der Vorgangsbearbeitung ist nicht eingerichtet (Migration 329 fehlt).
/// </summary>
public sealed class VertragsAutomatikNichtEingerichtetException : Exception
{
    /// <summary>
    /// Same pattern for migration 329; innen may be null when there is no lower-level error to
    /// wrap.
    /// </summary>
    public VertragsAutomatikNichtEingerichtetException(Exception? innen = null)
        : base("„Belege automatisch anlegen“ ist in dieser Datenbank nicht eingerichtet (Migration 329 fehlt).", innen) { }
}

/// <summary>
/// Die Vertrags-Abteilung für alles, was noch nicht in einer Datenbank verbunden wurde: das Lesen liefert
/// „nicht eingerichtet“, das Schreiben wirft <see cref="VertraegeNichtEingerichtetException"/>.
/// </summary>
public sealed class VertraegeNichtVerfuegbar : IVertraegeRepository
{
    /// <summary>
    /// Private so that Instanz is the single shared instance.
    /// </summary>
    private VertraegeNichtVerfuegbar() { }

    /// <summary>
    /// Never throws. It returns the shared NichtEingerichtet value with Eingerichtet false and
    /// empty lists. Callers must check Eingerichtet, because empty lists also describe a set-up
    /// database that has no contracts.
    /// </summary>
    public Task<VertraegeStand> LadenAsync(CancellationToken ct = default)
        => Task.FromResult(VertraegeStand.NichtEingerichtet);

    // Alles Schreibende: was noch nicht eingerichtet ist, bleibt unangerührt → klare Ursache statt
    // einer Meldung aus tiefem Tabellen-Fehler.
    public Task<int> AnlegenAsync(Vertrag vertrag, CancellationToken ct = default)
        => throw new VertraegeNichtEingerichtetException();

    /// <summary>
    /// Like every write here, this throws at the call itself rather than returning a faulted task,
    /// so it surfaces even before an await.
    /// </summary>
    public Task<VertragAenderung> AendernAsync(Vertrag vertrag, CancellationToken ct = default)
        => throw new VertraegeNichtEingerichtetException();

    /// <summary>
    /// Fails whatever ab holds, null included.
    /// </summary>
    public Task<VertragAenderung> AutomatikSetzenAsync(Vertrag vertrag, DateTime? ab, CancellationToken ct = default)
        => throw new VertraegeNichtEingerichtetException();

    public Task<bool> LoeschenAsync(int vertragId, CancellationToken ct = default)
        => throw new VertraegeNichtEingerichtetException();

    public Task<ZuordnungAnlage> ZuordnenAsync(VertragBelegZuordnung zuordnung, CancellationToken ct = default)
        => throw new VertraegeNichtEingerichtetException();

    public Task<bool> ZuordnungAufhebenAsync(int zuordnungId, CancellationToken ct = default)
        => throw new VertraegeNichtEingerichtetException();

    public static VertraegeNichtVerfuegbar Instanz { get; } = new();
}
