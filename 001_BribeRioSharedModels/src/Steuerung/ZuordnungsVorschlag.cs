/*
 * String constants and checks for the direction and state of an assignment proposal. Of the nine
 * states, Offen and Freigegeben count as executable and six count as decided. Laeuft is in neither
 * group. Uebernommen and NurVerknuepft also count as executed.
 */
namespace BribeRio.SharedModels.Steuerung;

/// Richtung einer Zuordnung: Ausgangs- oder Eingangsbeleg.
public static class ZuordnungsRichtung
{
    public const string Ausgang = "ausgang";
    public const string Eingang = "eingang";

    /// <summary>
    /// The comparison is exact and case-sensitive, so null and "Ausgang" both give false.
    /// </summary>
    public static bool IstGueltig(string? richtung) =>
        richtung == Ausgang || richtung == Eingang;
}

/// Zustände eines Zuordnungsvorschlags.
public static class ZuordnungsZustand
{
    public const string Offen = "offen";
    public const string Freigegeben = "freigegeben";
    public const string Laeuft = "laeuft";
    public const string Uebernommen = "uebernommen";
    public const string NurVerknuepft = "nur_verknuepft";
    public const string Verworfen = "verworfen";
    public const string Veraltet = "veraltet";
    /// KI lehnt die Zuordnung ab.
    public const string Abgelehnt = "abgelehnt";
    /// KI kommt zu keinem Urteil.
    public const string Unklar = "unklar";

    /// <summary>
    /// Null gives false. Any other value is valid only if Alle contains it, so a state missing from
    /// Alle is rejected.
    /// </summary>
    public static bool IstGueltig(string? zustand) =>
        zustand is not null && Alle.Contains(zustand);

    public static bool IstAusfuehrbar(string zustand) =>
        zustand == Offen || zustand == Freigegeben;

    public static bool IstEntschieden(string zustand) =>
        zustand == Uebernommen || zustand == NurVerknuepft || zustand == Verworfen
        || zustand == Veraltet || zustand == Abgelehnt || zustand == Unklar;

    /// <summary>
    /// Every executed state is also a decided state.
    /// </summary>
    public static bool IstAusgefuehrt(string zustand) =>
        zustand == Uebernommen || zustand == NurVerknuepft;

    public static IReadOnlyList<string> Alle { get; } =
        new[] { Offen, Freigegeben, Laeuft, Uebernommen, NurVerknuepft, Verworfen, Veraltet,
            Abgelehnt, Unklar };
}
