namespace BribeRio.SharedModels.Services;

/// <summary>
/// Fachregel: Eine Rechnung, deren Nummer noch 0 ist und deren Status „Entwurf“ lautet, ist ein Entwurf.
/// </summary>
public static class RechnungsentwurfRegel
{
    public const string Belegart = "Rechnung";

    public const string Status = "Entwurf";

    /// <summary>Nummer, die einen Entwurf kennzeichnet (noch nicht vergeben).</summary>
    public const int OhneNummer = 0;

    /// <summary>
    /// A null document is never a draft.
    /// </summary>
    public static bool Ist(Dokument? dokument)
    {
        return dokument != null && Ist(dokument.DokumentTyp, dokument.DokumentStatus, dokument.Nr);
    }

    public static bool Ist(string? dokumentTyp, string? dokumentStatus, int nr)
    {
        // Any number at or below zero counts as unassigned. Type and status are compared trimmed
        // and case-insensitively.
        if (nr > OhneNummer)
            return false;
        return string.Equals(dokumentTyp?.Trim(), Belegart, StringComparison.OrdinalIgnoreCase)
            && string.Equals(dokumentStatus?.Trim(), Status, StringComparison.OrdinalIgnoreCase);
    }
}
