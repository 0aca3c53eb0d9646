using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Art einer Abwesenheit. Eine Abwesenheit ist KEIN Kalender-Eintrag, sondern
/// ein eigener Zustand mit Genehmigung. Reihenfolge FEST: nur Anhängen, nie umsortieren/entfernen.
/// </summary>
public enum AbwesenheitArt
{
    /// <summary>
    /// Zero is Urlaub, so an absence created without an explicit type counts as holiday.
    /// </summary>
    [Description("Urlaub")]              Urlaub = 0,
    [Description("Krankheit")]           Krankheit = 1,
    [Description("Arzttermin")]          Arzttermin = 2,
    [Description("Homeoffice")]          Homeoffice = 3,
    [Description("Berufsschule")]        Berufsschule = 4,
    [Description("Außendienst")]         Aussendienst = 5,
    [Description("Sonderurlaub")]        Sonderurlaub = 6,
    [Description("Feiertag")]            Feiertag = 7,
    [Description("Elternzeit")]          Elternzeit = 8,
    [Description("Fortbildung")]         Fortbildung = 9,
    [Description("Dienstreise")]         Dienstreise = 10,
    [Description("Unbezahlter Urlaub")]  UnbezahlterUrlaub = 11,

    /// <summary>
    /// The enum name NichtAnwesend differs from its label "Nicht erschienen"; the label is what
    /// users see, the name is what code and storage use.
    /// </summary>
    [Description("Nicht erschienen")]    NichtAnwesend = 12,
}
