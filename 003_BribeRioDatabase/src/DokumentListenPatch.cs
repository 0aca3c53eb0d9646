/*
 * Describes one bulk change to a document-list entry as pairs of a change flag and a value, then
 * validates it before use; a value counts only when its flag is set.
 */
namespace BribeRio.Database;

/// <summary>
/// Eine Massenaenderung an einem Dokument der Dokumentliste.
/// </summary>
public sealed record DokumentListenPatch
{
    public int FirmaId { get; init; }

    public int DokumentId { get; init; }

    public string ErwarteterTyp { get; init; } = "";

    public bool StatusAendern { get; init; }

    public string? Status { get; init; }

    public bool GeliefertAendern { get; init; }

    public bool Geliefert { get; init; }

    public bool GesendetAendern { get; init; }

    public bool Gesendet { get; init; }

    public bool BemerkungAendern { get; init; }

    public bool BemerkungErsetzen { get; init; }

    public string? Bemerkung { get; init; }

    /// <summary>
    /// Prueft, ob die Aenderung vollstaendig ist und ausgefuehrt werden darf.
    /// </summary>
    public void Pruefe()
    {
        // A patch with no flag set would change nothing, so it is rejected.
        var nichtsZuAendern = !StatusAendern && !GeliefertAendern && !GesendetAendern && !BemerkungAendern;
        // Status must be non-blank only when StatusAendern is set; Bemerkung may stay null even
        // when BemerkungAendern is set.
        if (FirmaId <= 0
            || DokumentId <= 0
            || string.IsNullOrWhiteSpace(ErwarteterTyp)
            || nichtsZuAendern
            || (StatusAendern && string.IsNullOrWhiteSpace(Status)))
            throw new ArgumentException("Ungültige Massenänderung.");
        // The type is compared trimmed and case-insensitively, so " bestellung " is refused as
        // well.
        if (string.Equals(ErwarteterTyp.Trim(), "Bestellung", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Bestellungen werden im Einkaufsmodul gepflegt.");
    }
}
