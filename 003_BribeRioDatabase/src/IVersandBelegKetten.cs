namespace BribeRio.Database;

/// <summary>
/// Die Belegketten, die der Versand über die Dokument-Verknüpfungen liest. Kein Aufrufer verlangt
/// eigene Member.
/// </summary>
public interface IVersandBelegKetten
{
}
