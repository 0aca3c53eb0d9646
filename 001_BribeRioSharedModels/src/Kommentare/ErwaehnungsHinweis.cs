namespace BribeRio.SharedModels.Kommentare;

/// <summary>
/// Markierung vor einer erwähnten Kontozeile i.d.F. kanontol: ohne
/// Status-Spalte im Bild kommt sie aus dem Kommentar – „brauche ich noch?" erledigt.
/// Sie gilt nie für die Zeile, an der der Kommentar hängt (die zeigt das Ballon-Symbol).
/// </summary>
public sealed record ErwaehnungsHinweis(
	KommentarErwaehnung Zeile,
	string Text,
	bool Erledigt,
	bool KannAbhaken,
	string? Kurzhilfe);
