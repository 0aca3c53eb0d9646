namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
///     Ein aktiver Benutzer eines Mandanten, wie ihn die Inventur zur Auswahl eines Teammitglieds
///     anbietet: das Benutzerkonto, sein anzuzeigender Name und ob es der angemeldete Benutzer ist.
/// </summary>
public sealed record InventurTeamBenutzer(Guid BenutzerId, string Name, bool IstAngemeldet)
{
    /// <summary>
    ///     Die höchste Zahl an Zeichen im Namen eines Verantwortlichen, passend als Maximum für
    ///     <see cref="Gekuerzt" />.
    /// </summary>
    public const int NameMaximumVerantwortlich = 200;

    public Guid BenutzerId { get; init; } = BenutzerId;

    public string Name { get; init; } = Name;

    /// <summary>
    ///     Gibt an, ob es sich um den angemeldeten Benutzer handelt.
    /// </summary>
    public bool IstAngemeldet { get; init; } = IstAngemeldet;

    /// <summary>
    ///     Bildet aus den Benutzerzuordnungen eines Mandanten die Liste der aktiven Benutzer: je
    ///     Benutzerkonto ein Eintrag; Einträge ohne Konto oder mit leerem Namen entfallen. Sortiert wird
    ///     in natürlicher Reihenfolge des Namens, danach nach dem Konto.
    /// </summary>
    public static IReadOnlyList<InventurTeamBenutzer> AktiveAus(IEnumerable<BenutzerFirma> benutzer,
        Guid angemeldet)
    {
        // OfType drops null entries. The name comes from the first row of each account in input
        // order. If that name is blank, the whole account is dropped, even if later rows have one.
        return (benutzer ?? [])
            .OfType<BenutzerFirma>()
            .Where(b => b.Aktiv && b.User_Id != Guid.Empty)
            .GroupBy(b => b.User_Id)
            .Select(g => new InventurTeamBenutzer(g.Key, (g.First().AnzeigeName ?? "").Trim(),
                g.Key == angemeldet))
            .Where(b => b.Name.Length > 0)
            .OrderBy(b => b.Name, NatuerlicheReihenfolge.Vergleicher)
            .ThenBy(b => b.BenutzerId)
            .ToList();
    }

    /// <summary>
    ///     Schneidet den um Leerraum bereinigten Namen auf höchstens <c>maximum</c> Zeichen ab und
    ///     entfernt danach Leerraum am Ende.
    /// </summary>
    public static string Gekuerzt(string name, int maximum)
    {
        var sauber = (name ?? "").Trim();
        // A negative maximum makes the range throw. Example: "  Anna Maria  " with maximum 5
        // becomes "Anna " and then "Anna".
        return sauber.Length <= maximum ? sauber : sauber[..maximum].TrimEnd();
    }
}
