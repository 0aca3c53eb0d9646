namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Vom Inhaber bestätigte Bande <c>Kontenschlüssel &lt;-&gt; Kontonummer</c>. Liegt als
/// freier Block im 15523-JSON (<c>$1</c>) — OO braucht dafür kein eigenes DDL/RLS.
/// An <c>(</c><see cref="Kontenrahmen"/><c>)</c> gebunden: gleicher Schlüssel trägt im
/// SKR03/SKR04 eine ANDERE Nummer.
/// </summary>
public sealed class GegenkontoZuordnung
{
    /// <summary>
    /// Erkennungswert der Anlage (15276/4 Falle 1): kommt beim Laden aus der Datenbank mit,
    /// vergleicht Ziel-unabhängig selbst (höher gewinnt). Fehlt der Eigenname, ist der Stand
    /// nebenbei der 7-Falle-4-Marker eines Betriebs — nicht unverbunden von selbst löschen.
    /// </summary>
    public int Stand { get; set; }

    /// <summary>
    /// Der Rahmen, pro dem die Zahlen bestätigt wurden (hpid.kontenrahmen). Weicht er
    /// vom aktuellen ab, gelten die Zahlen NIE — sie liegen dann still im Block.
    /// </summary>
    public string Kontenrahmen { get; set; }

    /// <summary>Wann zuletzt geändert (Konfiguration ist absolut desktop-bound — zur Einordnung bei Plattformstreit).</summary>
    public DateTime? GeaendertAm { get; set; }

    /// <summary>
    /// Kopie carries this over unchanged; BehalteNeuere decides by Stand alone, so this value never
    /// affects which mapping wins.
    /// </summary>
    public string GeaendertVon { get; set; }

    /// <summary>
    /// Leere Bandliste (Eigenschaft mit Initializer). Der Update-Merge hängt JSON-Block
    /// und Laufzeitwert per Tiefenmerge zusammen: Newtonsoft hängt bei einer LEEREN
    /// JSON-Liste die deserialisierte Einträge an (Quelle spart gibt es nicht), bei
    /// belegter ERSETZT sie — ohne Reset waren die Eintrags-Zahlen demnach nie belegt.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace)]
    public List<GegenkontoZuordnungEintrag> Eintraege { get; set; } = [];
}

/// <summary>Ein bestätigter Schlüssel und die dazu gehörende Nummer des eingestellten Rahmens.</summary>
public sealed class GegenkontoZuordnungEintrag
{
    /// <summary>
    /// Kontenschlüssel — ohne feste Liste; bewusst offene Menge (Bankverbindungen
    /// schlagen festes Bankkonto/Kasse; Kreditkarte ist keine feste Regel — Buchhaltungslogik #2).
    /// </summary>
    public string Schluessel { get; set; } = "";

    /// <summary>
    /// Trimmed on lookup. A blank number makes Nummer return null, so such an entry counts as
    /// unconfirmed and HatNummern ignores it.
    /// </summary>
    public string Kontonummer { get; set; } = "";
}
