/*
 * Holds the fixed set of hint kind strings and checks any given string against that set by exact,
 * case-sensitive match.
 */
namespace BribeRio.SharedModels.Hinweise;

/// <summary>
/// Bekannte Hinweis-Arten — als Konstanten statt Enum.
/// </summary>
public static class HinweisArten
{
    public const string ImportRechnung = "import_rechnung";
    public const string Eingangsbeleg  = "eingangsbeleg";
    public const string Dokument       = "dokument";
    public const string Kunde          = "kunde";
    public const string Produkt        = "produkt";
    public const string Lagerbestand   = "lagerbestand";
    public const string Lieferant      = "lieferant";

    /// <summary>
    /// This list must include every constant above, because IstBekannt checks only this list.
    /// </summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        ImportRechnung, Eingangsbeleg, Dokument, Kunde,
        Produkt, Lagerbestand, Lieferant
    ];

    /// <summary>
    /// Null yields false, and "Kunde" also yields false, because the Ordinal comparison is
    /// case-sensitive.
    /// </summary>
    public static bool IstBekannt(string art) => art != null && Alle.Contains(art, StringComparer.Ordinal);
}
