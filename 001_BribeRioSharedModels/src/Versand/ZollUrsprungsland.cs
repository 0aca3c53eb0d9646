namespace BribeRio.SharedModels.Versand;

public static class ZollUrsprungsland
{
    /// <summary>Getrimmt; ein Ländercode aus zwei Buchstaben in Großbuchstaben.</summary>
    public static string Normalisiert(string? land)
    {
        var wert = (land ?? "").Trim();
        return wert.Length == 2 ? wert.ToUpperInvariant() : wert;
    }
}
