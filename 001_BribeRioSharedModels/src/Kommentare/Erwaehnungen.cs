namespace BribeRio.SharedModels.Kommentare;

/// <summary>
/// Eine Person, die in einem Kommentartext erwähnt werden kann.
/// </summary>
public sealed record Erwaehnbar(Guid Id, string Name);

/// <summary>
/// Ein unvollständiges Wort, das der Nutzer gerade schreibt. <paramref name="Start"/> ist seine Position im Text.
/// </summary>
public sealed record ErwaehnungsSuche(int Start, string Text);

/// <summary>
/// Ein fertiger Treffer in einem Text.
/// </summary>
public sealed record ErwaehnungsTreffer(int Start, int Laenge, Erwaehnbar Person);

/// <summary>
/// Ein Stück eines Textes. Ist es eine Erwähnung, ist <paramref name="Person"/> gesetzt.
/// </summary>
public sealed record TextTeil(string Text, Erwaehnbar? Person);

/// <summary>
/// Was sich zwischen zwei Texten verändert hat: die IDs neu erwähnter Personen und die IDs der bestehenden
/// Verweise, die entfernt werden sollen.
/// </summary>
public sealed record ErwaehnungsAbgleich(IReadOnlyList<Guid> Neu, IReadOnlyList<long> Entfernen)
{
    /// <summary>
    /// True only when there is nothing to add and nothing to remove; a change that only drops
    /// existing references still counts as not empty. Duplicate IDs are counted as they stand.
    /// </summary>
    public bool Leer => Neu.Count == 0 && Entfernen.Count == 0;
}
