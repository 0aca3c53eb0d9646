namespace BribeRio.Database.Firmenwahl;

/// <summary>
/// Merkt sich je Benutzerkennung die zuletzt gewählte Firma.
/// </summary>
public interface IFirmenwahlSpeicher
{
    Task MerkeAsync(Guid kennung, int firmaId);
    Task<int?> LiesAsync(Guid kennung);
}
