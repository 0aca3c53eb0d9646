namespace BribeRio.SharedModels;

/// <summary>
/// Baut eine Google-Maps-Such-URL aus Adressfeldern (Strasse, PLZ, Ort, Land).
/// </summary>
public static class GoogleMapsAdressLink
{
    private const string BasisUrl = "https://www.google.com/maps/search/?api=1&query=";

    /// <param name="strasse">Strasse und Nr. Darf leer sein, wenn PLZ/Ort gesetzt sind.</param>
    /// <param name="plz">Postleitzahl.</param>
    /// <param name="ort">Ort.</param>
    /// <param name="land">Optionales Land; darf leer sein.</param>
    /// <returns>null, wenn weder Strasse noch PLZ/Ort gesetzt sind.</returns>
    public static string? BauUrl(string? strasse, string? plz, string? ort, string? land)
    {
        var str = (strasse ?? string.Empty).Trim();
        // Postal code and town are joined with a space, and empty parts are skipped.
        var plzOrt = string.Join(" ", NichtLeere((plz ?? string.Empty).Trim(), (ort ?? string.Empty).Trim()));
        if (str.Length == 0 && plzOrt.Length == 0)
            return null;

        // Country is only added when street or postal code/town exists, because the null check
        // above runs first.
        var query = string.Join(", ", NichtLeere(str, plzOrt, (land ?? string.Empty).Trim()));
        // The whole query is escaped as one value, so commas and spaces are percent-encoded.
        return BasisUrl + Uri.EscapeDataString(query);
    }

    private static IEnumerable<string> NichtLeere(params string[] teile) =>
        teile.Where(t => t.Length > 0);
}
