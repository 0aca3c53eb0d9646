using System;

namespace BribeRio.SharedModels.Licensing;

/// <summary>
/// Text, Farben und Erklaerung zu einem Lizenzstatus, an einer Stelle fuer alle
/// Anwendungen. Die Farben werden als Hex-Zeichenkette geliefert.
/// </summary>
public static class LizenzStatusDarstellung
{
    /// <summary>Kurztext fuer die Anzeige</summary>
    public static string Text(LizenzAnzeigeStatus s) => s switch
    {
        LizenzAnzeigeStatus.WirdGeprueft => "wird geprüft…",
        LizenzAnzeigeStatus.KeinSchluessel => "Kein Schlüssel",
        LizenzAnzeigeStatus.Gueltig => "Gültig",
        LizenzAnzeigeStatus.Abgelaufen => "Abgelaufen",
        LizenzAnzeigeStatus.Widerrufen => "Widerrufen",
        LizenzAnzeigeStatus.NichtEingeloest => "Nicht eingelöst",
        LizenzAnzeigeStatus.Unbekannt => "Unbekannt",
        LizenzAnzeigeStatus.NichtGeprueft => "Nicht geprüft",
        _ => "Unbekannt",
    };

    /// <summary>
    /// Schriftfarbe als Hex-Zeichenkette.
    /// </summary>
    public static string VordergrundHex(LizenzAnzeigeStatus s) => s switch
    {
        LizenzAnzeigeStatus.Gueltig => "#15803D",
        LizenzAnzeigeStatus.Abgelaufen => "#B91C1C",
        LizenzAnzeigeStatus.Widerrufen => "#B91C1C",
        LizenzAnzeigeStatus.NichtEingeloest => "#1D4ED8",
        LizenzAnzeigeStatus.Unbekannt => "#92400E",
        _ => "#64748B",
    };

    /// <summary>
    /// Hintergrundfarbe, ebenfalls als Hex-Zeichenkette, als helle Variante der
    /// Vordergrundfarbe.
    /// </summary>
    public static string HintergrundHex(LizenzAnzeigeStatus s) => s switch
    {
        LizenzAnzeigeStatus.Gueltig => "#F0FDF4",
        LizenzAnzeigeStatus.Abgelaufen => "#FEF2F2",
        LizenzAnzeigeStatus.Widerrufen => "#FEF2F2",
        LizenzAnzeigeStatus.NichtEingeloest => "#EFF6FF",
        LizenzAnzeigeStatus.Unbekannt => "#FFFBEB",
        _ => "#F1F5F9",
    };

    /// <summary>
    /// Tooltip, der beim Ueberstreichen erklaert, warum der Status so steht. Bei einer
    /// gueltigen oder abgelaufenen Lizenz kommt das Ablaufdatum in den Satz, wenn es
    /// bekannt ist.
    /// </summary>
    public static string Tooltip(LizenzAnzeigeStatus s, DateTime? expiresAtLocal) => s switch
    {
        LizenzAnzeigeStatus.WirdGeprueft => "Lizenzstatus wird geladen",
        LizenzAnzeigeStatus.KeinSchluessel => "Kein Lizenzschlüssel hinterlegt",
        LizenzAnzeigeStatus.Gueltig => expiresAtLocal is { } a ? $"Gültig bis {a:dd.MM.yyyy}" : "Gültig",
        LizenzAnzeigeStatus.Abgelaufen => expiresAtLocal is { } b ? $"Abgelaufen am {b:dd.MM.yyyy}" : "Abgelaufen",
        LizenzAnzeigeStatus.Widerrufen => "Lizenzschlüssel wurde widerrufen",
        LizenzAnzeigeStatus.NichtEingeloest => "Schlüssel hinterlegt, vom Anwender noch nicht eingelöst",
        LizenzAnzeigeStatus.Unbekannt => "Schlüssel ist dem Lizenzserver nicht bekannt",
        LizenzAnzeigeStatus.NichtGeprueft => "Status konnte nicht vom Server geladen werden",
        _ => "",
    };
}
