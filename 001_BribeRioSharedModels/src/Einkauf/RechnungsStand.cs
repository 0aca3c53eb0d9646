namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Der Rechnungsstand einer Bestellzeile.
/// </summary>
public sealed class RechnungsStand
{
    /// <summary>
    /// Shared instance with Unbekannt, so Sichtbar is false.
    /// </summary>
    public static RechnungsStand Leer { get; } = new(RechnungsLage.Unbekannt, "", "", "");

    public RechnungsStand(RechnungsLage lage, string textSchluessel, string zusatz, string hinweisSchluessel)
    {
        Lage = lage;
        // Null becomes an empty string, so the Length checks never see null.
        TextSchluessel = textSchluessel ?? "";
        Zusatz = zusatz ?? "";
        HinweisSchluessel = hinweisSchluessel ?? "";
    }

    public RechnungsLage Lage { get; }

    /// <summary>BribeRio-Meldungsschluessel fuer die Zelle; leer, wenn kein Text gefuehrt ist.</summary>
    public string TextSchluessel { get; }

    /// <summary>Zusaetzlicher Klartext, kein Schluessel.</summary>
    public string Zusatz { get; }

    /// <summary>BribeRio-Meldungsschluessel fuer den Hinweis; leer, wenn keiner noetig ist.</summary>
    public string HinweisSchluessel { get; }

    /// <summary>Die Spalte wird angezeigt, sobald die Lage bekannt ist.</summary>
    public bool Sichtbar => Lage != RechnungsLage.Unbekannt;

    /// <summary>Hinterlegt oder bereits ganz oder teilweise gebucht.</summary>
    public bool HatRechnung => Lage is RechnungsLage.Hinterlegt or RechnungsLage.TeilweiseGebucht or RechnungsLage.Gebucht;

    /// <summary>Die Zelle traegt mehr als den Kopfwert.</summary>
    public bool HatZusatz => Zusatz.Length > 0;
}
