namespace BribeRio.Database.Lager;

/// <summary>
/// Kennzeichnet ein Lager-Repository, das die Fähigkeiten der Lager-Schnittstellen zusammen anbietet.
/// Kein Aufrufer verlangt eigene Member.
/// </summary>
public interface ILagerRepositoryMitFaehigkeiten
{
}
