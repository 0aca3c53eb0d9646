namespace BribeRio.SharedModels.Positionen;

/// <summary>
/// Liefert die Menge, mit der eine gespeicherte Position in den Editor geladen wird.
///
/// Eine Menge groesser 0 wird immer uebernommen. Eine Menge von <b>0 oder kleiner</b> bleibt
/// nur erhalten, wenn die Position wie gespeichert geladen werden soll; sonst faellt der
/// Editor auf 1 zurueck.
///
/// Diese Klasse steht in Shared, damit alle Oberflaechen und die Tests ein und dieselbe
/// Regel benutzen.
/// </summary>
public static class GespeicherteMenge
{
    public static decimal FuerEditor(DokumentPositionSnapshot position, bool wieGespeichert)
    {
        if (position is null) throw new ArgumentNullException(nameof(position));

        // Anzahl 0 or -2 loads as 1 unless wieGespeichert, in which case it is kept unchanged.
        return position.Anzahl > 0 || wieGespeichert ? position.Anzahl : 1m;
    }
}
