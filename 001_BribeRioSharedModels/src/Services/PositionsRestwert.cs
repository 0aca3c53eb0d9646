namespace BribeRio.SharedModels.Services;

public readonly record struct PositionsWert(decimal Netto, decimal Brutto) : IEquatable<PositionsWert>
{
    public decimal Netto
    {
        get;
        init;
    } = Netto;

    public decimal Brutto
    {
        get;
        init;
    } = Brutto;

    public static PositionsWert operator +(PositionsWert a, PositionsWert b)
        => new(a.Netto + b.Netto, a.Brutto + b.Brutto);

    public static PositionsWert operator -(PositionsWert a)
        => new(-a.Netto, -a.Brutto);

    /// <summary>
    /// Der im eingestellten Modus (Netto = false, Brutto = true) gesetzte Wert.
    /// </summary>
    public decimal Wahl(bool bruttoModus) => bruttoModus ? Brutto : Netto;
}

/// <summary>
/// Restanspruch einer Position = Wert aus dem Preisschema minus bereits in frueheren Rechnungen Verbrauchtes.
/// Negativ heisst: der Beleg unterstellt mehr als der Preis hergibt und ist nicht durchzusetzen.
/// </summary>
public sealed record PositionsRestwert(
    PositionsWert Original,
    PositionsWert Bereits)
{
    /// <summary>
    /// Bereits holds consumed amounts with a negative sign, so adding subtracts: Original 100 and
    /// Bereits -30 give Rest 70.
    /// </summary>
    public PositionsWert Rest => Original + Bereits;

    /// <summary>Was beim Storno tatsaechlich im eingestellten Modus entsteht (vorzeichenbereinigt).</summary>
    public decimal Verbraucht(bool bruttoModus) => -Bereits.Wahl(bruttoModus);
}

/// <summary>
/// Eine serverseitig verfasste Korrektur-Meldung: optionaler Katalogschluessel mit Argumenten
/// und der deutsche Text als Rueckfall.
/// </summary>
public sealed record KorrekturMeldung(
    string? Schluessel,
    IReadOnlyList<object?> Argumente,
    string Text)
{
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    public static KorrekturMeldung Aus(string schluessel, string deutscheVorlage, params object?[] argumente)
        => new(schluessel, argumente ?? [], string.Format(De, deutscheVorlage, argumente ?? []));

    /// <summary>Freitext ohne Schluessel.</summary>
    public static KorrekturMeldung NurText(string? text) => new(null, [], text ?? string.Empty);

    /// <summary>
    /// Loest den Schluessel ueber <paramref name="vorlage"/> in der Anzeigekultur auf; faellt bei fehlender
    /// oder unpassender Vorlage auf den abgespeicherten deutschen Text zurueck.
    /// </summary>
    public string Aufloesen(Func<string, string> vorlage, System.IFormatProvider kultur)
    {
        if (Schluessel is null || vorlage is null)
            return Text;

        string? roh;
        // A lookup that throws counts as a missing entry.
        try { roh = vorlage(Schluessel); } catch { roh = null; }

        // A lookup that echoes the key, bare or in brackets, is treated as not found.
        if (string.IsNullOrWhiteSpace(roh)
            || string.Equals(roh, Schluessel, StringComparison.Ordinal)
            || string.Equals(roh, "[" + Schluessel + "]", StringComparison.Ordinal))
            return Text;

        try
        {
            // Throws FormatException when the template references more arguments than were stored.
            return string.Format(kultur ?? De, roh, Argumente.ToArray());
        }
        catch (FormatException)
        {
            return Text; // die Vorlage und die uebertragenen Argumente stimmen nicht ueberein
        }
    }

    public override string ToString() => Text;
}

public static class PositionsWertRechner
{
    /// <summary>
    /// Rechenwert einer Position im Schema mit Netto- und Brutto-Seite.
    /// </summary>
    public static PositionsWert Aus(DokumentPositionSnapshot? p)
    {
        // default gives zero for both Netto and Brutto.
        if (p is null)
            return default;

        var ln = BribeRio.SharedModels.Calculation.InvoiceLineMapper.FromSnapshot(p, null);
        return new(
            BribeRio.SharedModels.Calculation.BelegZeilenRechner.Berechne(ln, nettoPreise: true).Netto,
            BribeRio.SharedModels.Calculation.BelegZeilenRechner.Berechne(ln, nettoPreise: false).Brutto);
    }
}
