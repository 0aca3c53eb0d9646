/*
 * Storage contracts for findings state and deferrals, each scoped by firm id and user Guid.
 * Changes are passed in as delegates: one maps the old Befundstand to a new one, and the other
 * edits the deferral list and returns a value of type T.
 */
namespace BribeRio.SharedModels.Befunde;

public interface IBefundstandspeicher
{
    Task<Befundstand> LiesAsync(int firmaId, Guid benutzer, CancellationToken abbruch = default);
    Task<Befundstand> AendernAsync(int firmaId, Guid benutzer,
        Func<Befundstand, Befundstand> aenderung, CancellationToken abbruch = default);
}

public interface IZurueckstellungsspeicher
{
    Task<IReadOnlyList<Zurueckstellung>> AlleAsync(int firmaId, Guid benutzer,
        CancellationToken abbruch = default);
    Task<T> AendernAsync<T>(int firmaId, Guid benutzer,
        Func<List<Zurueckstellung>, T> aenderung,
        CancellationToken abbruch = default);
}
