namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Bandbestand und die am eingestellten Kontenrahmen gebundene Nummernliste der
/// Zuordnung des Mandanten. Die eine Stelle der Auflösung (15276/4): <c>Zuordnen/</c>
/// Kache, <c>Kassenbuch/</c>-Kommando, Gegenkontoübertragung, Kassenbuch-Buchungsforderung
/// und VK-Buchung rufen sie so auf. Rahmen-Treue steckt in den Auflöservarianten —
/// die hier arbeitet am eingestellten Rahmen und versagt an falschem Rahmen.
/// </summary>
public sealed record GegenkontoZuordnungLage(GegenkontoZuordnung Zuordnung, string Rahmen)
{
    /// <summary>Aus der Konfiguration — <c>null</c>-Zuordnung und nicht bestätigter Rahmen bleiben kraftlos.</summary>
    public static GegenkontoZuordnungLage Aus(AppConfig config) =>
        new(config?.GegenkontoZuordnung, GegenkontoZuordnungRegeln.Rahmen(config));

    /// <summary>
    /// Wahr, wenn die Lage mindestens eine Nummer anbietet. Der Bedienpfad baut sich ohne
    /// diese Eigenschaft gar keinen Träger (<c>Zuordnen/</c>: Aufbau + Middleware nur bei
    /// Bandliste) — ohne sie wuchsen EA-Zeilenschlüssel in Gewundel-Bestände, die niemand lässt.
    /// </summary>
    public bool HatNummern =>
        Zuordnung?.Eintraege is { } eintraege
        && eintraege.Any(e => e != null && GegenkontoZuordnungRegeln.Nummer(Zuordnung, Rahmen, e.Schluessel) != null);

    /// <summary>
    /// Eigene Gegenkontonummer des Geldkontos, an dem der Beleg bezahlt wurde (15276/4
    /// Falle 5) — Quelle der Regel ist die Bankverbindung (Falle 2), Ziel das von <c>Buchen/</c>
    /// verdrahtete Gegenkonto. <c>null</c> ohne auflösbaren bestätigten Eintrag: kein
    /// Ersatzwert am Abgang (15276/4 Falle 4) — das Rendern fällt bei irgendeinem
    /// Vorkommen auf die leere Farbe zurück.
    /// </summary>
    public string NummerFuer(BelegModel beleg) =>
        beleg is null ? null : GegenkontoZuordnungRegeln.NummerFuerGeldkonto(Zuordnung, Rahmen, beleg.Geldkonto, beleg.ZahlungsArt);
}
