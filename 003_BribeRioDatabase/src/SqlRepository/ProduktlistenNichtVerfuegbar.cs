/*
 * Takes the place of the product-list repository when the database has no product lists. Only
 * IstVerfuegbarAsync answers, with false; every other call throws, so checking availability first
 * avoids the exception. The class keeps no state and is used through its single Instanz.
 */
using BribeRio.SharedModels.Cms.Produktlisten;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Platzhalter, wenn die Datenbank noch keine Produktlisten führt.
///
/// <see cref="IstVerfuegbarAsync"/> meldet <c>false</c>; alle übrigen Aufrufe, Lesen wie
/// Schreiben, werfen <see cref="ProduktlistenNichtEingerichtetException"/>, damit nichts
/// still verloren geht.
/// </summary>
public sealed class ProduktlistenNichtVerfuegbar : IProduktlistenRepository
{
    private ProduktlistenNichtVerfuegbar() { }

    public static ProduktlistenNichtVerfuegbar Instanz { get; } = new();

    /// <summary>
    /// Builds a new exception on each call, so no exception object is shared between concurrent
    /// callers.
    /// </summary>
    static System.Exception Fehlt() => new ProduktlistenNichtEingerichtetException();

    public Task<bool> IstVerfuegbarAsync(CancellationToken ct = default) => Task.FromResult(false);

    /// <summary>
    /// Like the methods below, this one throws synchronously from its expression body, so the
    /// exception appears at the call rather than inside the returned Task.
    /// </summary>
    public Task<IReadOnlyList<ProduktlisteZeile>> LiesListenAsync(CancellationToken ct = default) => throw Fehlt();
    public Task<ProduktlisteZeile> LiesListeAsync(Guid id, CancellationToken ct = default) => throw Fehlt();
    public Task<ProduktlisteZeile> LegeAnAsync(ProduktlisteZeile neu, CancellationToken ct = default) => throw Fehlt();
    public Task<ProduktlisteZeile> SpeichereAsync(ProduktlisteZeile stand, int gelesenerStand, CancellationToken ct = default) => throw Fehlt();
    public Task<bool> LoescheAsync(Guid id, int gelesenerStand, CancellationToken ct = default) => throw Fehlt();
    /// <summary>
    /// The claim parameters are never examined; the call fails the same way as the others.
    /// </summary>
    public Task<ProduktlisteZeile> BeanspruchenAsync(Guid id, int gelesenerStand, string wer, DateTime jetztUtc, DateTime? naechsterLaufUtc, TimeSpan frist, CancellationToken ct = default) => throw Fehlt();
    public Task<bool> FreigebenAsync(Guid id, string wer, DateTime letzterLaufUtc, string letzterStatus, CancellationToken ct = default) => throw Fehlt();
    public Task<IReadOnlyList<ProduktlisteLaufZeile>> LiesLaeufeAsync(Guid? listeId, int anzahl, CancellationToken ct = default) => throw Fehlt();
    public Task<ProduktlisteLaufZeile> LegeLaufAnAsync(ProduktlisteLaufZeile lauf, CancellationToken ct = default) => throw Fehlt();
    public Task<bool> SchreibeLaufAsync(ProduktlisteLaufZeile lauf, CancellationToken ct = default) => throw Fehlt();
}
