namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Ein Konto aus dem DATEV-Kontenrahmen mit Bezeichnung und Funktionskennzeichen.
/// </summary>
public sealed record DatevKontoInfo(string Bezeichnung, string Funktion)
{
    /// <summary>Automatikkonto (Funktion <c>AV</c> oder <c>AM</c>).</summary>
    public bool IstAutomatik => Funktion is "AV" or "AM";

    /// <summary>Sammelkonto (Funktion <c>S</c>).</summary>
    public bool IstSammelkonto => Funktion == "S";

    /// <summary>
    /// Bank-, Kassen-, Geldtransit-, Forderungs-, Erloes- oder Ertragskonto, erkannt an der Bezeichnung.
    /// </summary>
    public bool IstKeinAufwand => KeinAufwand.IsMatch((Bezeichnung ?? "").Trim());

    /// <summary>
    /// Satz, den das Automatik-Konto in seiner Bezeichnung fuehrt — <c>null</c> bei einem Konto ohne Automatik,
    /// 0, wenn kein Satz zu erkennen ist.
    /// </summary>
    public decimal? ErwarteterRechnungssatz
    {
        get
        {
            if (!IstAutomatik) return null;

            var name = Bezeichnung ?? "";
            // Such a name holds no single rate. Returning early stops a percentage elsewhere in it
            // from being read as the rate.
            if (name.Contains("Vorsteuer und", StringComparison.Ordinal)) return 0m;

            var match = SatzImNamen.Match(name);
            // The decimal comma becomes a dot for the invariant parse, so "7,5 % Vorsteuer" gives
            // 7.5.
            return match.Success
                ? decimal.Parse(match.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture)
                : 0m;
        }
    }

    /// <summary>
    /// The word boundaries keep names like "Bankgebühren" or "Kassendifferenz" out. Bank, cash,
    /// transit and receivable words must start the name, while revenue words may stand anywhere.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex KeinAufwand = new(
        @"^(?:bank\b|kasse\b|nebenkasse|geldtransit|forderungen\b)|(?:erlöse|erträge)\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // "Erlöse 19 % USt", "Wareneingang 7 % Vorsteuer" — Satz vor dem Prozentzeichen, danach die Steuerart.
    private static readonly System.Text.RegularExpressions.Regex SatzImNamen = new(
        @"(\d+(?:,\d+)?)\s*%\s*(?:Vorsteuer|VSt|USt|Umsatzsteuer)\b",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
