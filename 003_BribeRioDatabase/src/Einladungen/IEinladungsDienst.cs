namespace BribeRio.Database.Einladungen;

/// <summary>
/// Wofür der Einladungsablauf den Server fragt: offene Einladungen, Mitgliedschaft, annehmen und ablehnen.
/// </summary>
public interface IEinladungsDienst
{
    Task<IReadOnlyList<OffeneEinladung>?> OffeneAsync();
    Task<bool> HatMitgliedschaftAsync();
    Task<int?> AnnehmenAsync(long firmenBenutzerId);
    Task<bool> AblehnenAsync(long firmenBenutzerId);
    Task<int?> UebernimmOhneRueckfrageAsync();
}
