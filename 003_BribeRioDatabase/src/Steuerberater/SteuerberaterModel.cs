using System;
using BribeRio.SharedModels.Steuerberater;

namespace BribeRio.Database.Steuerberater;

/// <summary>
/// Zeile des Zugangs so, wie sie vom Server kommt.
/// </summary>
public sealed record SteuerberaterZugangZeile(
    long MandatId,
    string Email,
    string Name,
    string Kanzlei,
    SteuerberaterZugangsstand Stand,
    SteuerberaterFreigaben Freigaben,
    DateTimeOffset EingeladenAm,
    DateTimeOffset? LaeuftAb,
    DateTimeOffset? AngenommenAm,
    DateTimeOffset? BeendetAm,
    int Version);

/// <summary>
/// Ereignis `steuerberaterzugang_event`. DetailsJson roh, wie aufgezeichnet.
/// </summary>
public sealed record SteuerberaterEreignisZeile(
    long Id,
    long? MandatId,
    string Art,
    Guid? Akteur,
    DateTimeOffset Zeitpunkt,
    string DetailsJson);

/// <summary>
/// Fehler mit einem Code statt eines Freitextes, damit die Darstellung den passenden
/// Hinweis nachschlagen kann.
/// </summary>
public sealed class SteuerberaterFehler : Exception
{
    /// <summary>
    /// Message carries a prefix, so lookups should use Code, which holds the bare code.
    /// </summary>
    public SteuerberaterFehler(string code, Exception? innen = null)
        : base("Steuerberaterzugang: " + code, innen) => Code = code;

    public string Code { get; }
}

/// <summary>
/// Ersatz, wenn der Steuerberaterzugang nicht verfügbar ist: meldet sich als nicht
/// verfügbar, und jede Operation wirft einen <see cref="SteuerberaterFehler"/> mit dem
/// Code "nicht_verfuegbar".
/// </summary>
public sealed class SteuerberaterNichtVerfuegbar : ISteuerberaterRepository
{
    /// <summary>
    /// Single shared instance. The private constructor prevents others.
    /// </summary>
    public static SteuerberaterNichtVerfuegbar Instanz { get; } = new();

    private SteuerberaterNichtVerfuegbar() { }

    /// <summary>
    /// Callers should check this first, because every operation below throws.
    /// </summary>
    public bool IstVerfuegbar => false;

    /// <summary>
    /// These members are expression-bodied throws rather than async methods. The exception
    /// therefore leaves the call itself, not a faulted task, and it is raised even if the task is
    /// never awaited.
    /// </summary>
    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<SteuerberaterZugangZeile>>
        ZugaengeAsync(System.Threading.CancellationToken ct)
        => throw new SteuerberaterFehler("nicht_verfuegbar");

    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<SteuerberaterEreignisZeile>>
        EreignisseAsync(long? vorId, System.Threading.CancellationToken ct)
        => throw new SteuerberaterFehler("nicht_verfuegbar");

    public System.Threading.Tasks.Task ZurueckziehenAsync(long mandatId, System.Threading.CancellationToken ct)
        => throw new SteuerberaterFehler("nicht_verfuegbar");

    /// <summary>
    /// All arguments, including version, are ignored.
    /// </summary>
    public System.Threading.Tasks.Task<int> FreigabenSetzenAsync(long mandatId, SteuerberaterFreigaben f, int version, System.Threading.CancellationToken ct)
        => throw new SteuerberaterFehler("nicht_verfuegbar");

    public System.Threading.Tasks.Task EntziehenAsync(long mandatId, System.Threading.CancellationToken ct)
        => throw new SteuerberaterFehler("nicht_verfuegbar");
}
