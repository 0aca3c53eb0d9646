namespace BribeRio.Database.Firmenwahl;

/// <summary>
/// Wofür der Firmenwahl-Dialog den Server fragt: die Mitgliedschaften des Benutzers und die Firmen dazu.
/// </summary>
public interface IFirmenwahlDienst
{
    Task<IReadOnlyList<SharedModels.BenutzerFirma>> MitgliedschaftenAsync();
    Task<IReadOnlyList<FirmaAnzeige>> FirmenAsync(IReadOnlyCollection<int> firmaIds);
}
