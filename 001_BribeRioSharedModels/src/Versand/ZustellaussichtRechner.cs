using System;
using System.Globalization;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Übersetzt die Prognose des Carriers in eine <see cref="Zustellaussicht"/>: zugestellt,
/// überfällig, heute, morgen oder an einem späteren Tag.
/// </summary>
public static class ZustellaussichtRechner
{
    public static CultureInfo De { get; } = CultureInfo.GetCultureInfo("de-DE");

    /// <param name="prognose">Stand des Carriers; null, wenn keiner abgerufen ist.</param>
    /// <param name="terminAnkommen">Eigener Liefertermin, wenn der Carrier keinen nennt.</param>
    /// <param name="terminGescheitert">Der Abruf beim Carrier ist gescheitert.</param>
    /// <param name="eigeneAbgebucht">Die Ware ist im eigenen Lager schon als eingegangen gebucht.</param>
    /// <param name="vomDienstleisterVerfolgbar">Der Carrier ist für die Verfolgung eingerichtet.</param>
    public static Zustellaussicht Berechne(
        TrackingResult? prognose,
        DateTime? terminAnkommen,
        bool terminGescheitert,
        bool eigeneAbgebucht,
        bool vomDienstleisterVerfolgbar,
        DateTime heute)
    {
        if (TrackingZeitpunkte.Zugestellt(prognose) is { } zugestellt)
            return Zustellaussicht.Eingetroffen(zugestellt);
        if (eigeneAbgebucht)
            return Zustellaussicht.Eingetroffen(heute);

        var fenster = TrackingZeitpunkte.Zustellfenster(prognose);
        var zeitpunkt = prognose?.VoraussichtlicheZustellung ?? fenster?.Von ?? terminAnkommen;
        if (zeitpunkt is not { } wann)
        {
            if (!vomDienstleisterVerfolgbar)
                return new Zustellaussicht(ZustellLage.NichtEingerichtet, "Keine Verfolgung", "",
                    "Für diesen Versanddienst ist keine Sendungsverfolgung eingerichtet.");
            if (terminGescheitert)
                return new Zustellaussicht(ZustellLage.NichtAbrufbar, "Nicht abrufbar", "",
                    "Der Zustelltermin konnte beim Versanddienst nicht abgerufen werden.");
            return prognose is null
                ? Zustellaussicht.Leer
                : new Zustellaussicht(ZustellLage.Unterwegs, "Unterwegs", "",
                    "Die Sendung ist unterwegs; ein Zustelltermin ist noch nicht bekannt.");
        }

        var tag = wann.Date;
        var tage = (tag - heute.Date).Days;
        var datum = tag.ToString("dd.MM.yyyy", De);
        var zusatz = fenster is { } f
            ? $"{f.Von.ToString("HH:mm", De)}–{f.Bis.ToString("HH:mm", De)}"
            : datum;
        var uhrzeit = wann.TimeOfDay != TimeSpan.Zero ? wann : (DateTime?)null;

        if (tage < 0)
            return new Zustellaussicht(ZustellLage.Ueberfaellig, "Überfällig", $"+{-tage} T.",
                $"Die Zustellung war für den {datum} angekündigt.", tag, uhrzeit, fenster?.Von, fenster?.Bis);
        if (tage == 0)
            return new Zustellaussicht(ZustellLage.Heute, "Heute", fenster is null ? "" : zusatz,
                $"Die Zustellung ist für heute, den {datum}, angekündigt.", tag, uhrzeit, fenster?.Von, fenster?.Bis);
        if (tage == 1)
            return new Zustellaussicht(ZustellLage.Morgen, "Morgen", zusatz,
                $"Die Zustellung ist für morgen, den {datum}, angekündigt.", tag, uhrzeit, fenster?.Von, fenster?.Bis);
        return new Zustellaussicht(ZustellLage.Geplant, $"In {tage} Tagen", zusatz,
            $"Die Zustellung ist für den {datum} angekündigt.", tag, uhrzeit, fenster?.Von, fenster?.Bis);
    }
}
