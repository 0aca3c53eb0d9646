namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

/// <summary>Fehler beim Übersetzen, Prüfen oder Auswerten einer Prüfregel.</summary>
internal sealed class XpFehler : Exception
{
    public string Code { get; }

    public XpFehler(string code, string text) : base(code + ": " + text) => this.Code = code;
}

/// <summary>Untypisierter Text aus dem XML.</summary>
internal readonly record struct XpUntyped(string Text);

/// <summary>
/// Datum mit oder ohne Zeitzonenverschiebung in Minuten.
/// </summary>
internal readonly record struct XpDatum(DateTime Tag, int? ZoneMinuten)
{
    /// <summary>
    /// Normalizes to UTC by subtracting the offset: 10:00 at +120 minutes gives 08:00. Without a
    /// zone the day stands as is.
    /// </summary>
    public DateTime Zeitpunkt => ZoneMinuten.HasValue
        ? this.Tag.AddMinutes(-ZoneMinuten.Value)
        : this.Tag;
}
