using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerberater
{
    /// <summary>
    /// Die reinen Regeln der Steuerberater-Einladung.
    ///
    /// Sie stehen hier ohne Netzaufruf und ohne Anzeige, damit sie im Test stehen können.
    /// </summary>
    public static class SteuerberaterRegeln
    {
        /// <summary>
        /// Was der Berater tun kann, aus dem Stand und einer Ablaufzeit gerechnet.
        /// Eingeladen ohne noch offene Frist zählt als abgelaufen.
        /// </summary>
        public static SteuerberaterZugangsstand Stand(string? stand, DateTimeOffset? laeuftAb, DateTimeOffset jetzt)
        {
            // Only "eingeladen" depends on time. It stays Eingeladen while laeuftAb is strictly
            // later than jetzt; a null laeuftAb, or one equal to or before jetzt, gives
            // Abgelaufen. The other states ignore laeuftAb. Matching is ordinal and
            // case-sensitive. Null or any unlisted value throws ArgumentOutOfRangeException, so a
            // new stored state must be added here, and in Aktionen if it should offer actions.
            return stand switch
            {
                "eingeladen" => laeuftAb is { } frist && frist > jetzt
                    ? SteuerberaterZugangsstand.Eingeladen
                    : SteuerberaterZugangsstand.Abgelaufen,
                "aktiv" => SteuerberaterZugangsstand.Aktiv,
                "zurueckgezogen" => SteuerberaterZugangsstand.Zurueckgezogen,
                "abgelehnt" => SteuerberaterZugangsstand.Abgelehnt,
                "entzogen" => SteuerberaterZugangsstand.Entzogen,
                _ => throw new ArgumentOutOfRangeException(nameof(stand), stand, "Unbekannter Stand eines Steuerberaterzugangs."),
            };
        }

        /// <summary>
        /// Die Aktionen, die der Berater pro Stand sehen darf.
        ///   eingeladen  annehmen, ablehnen, abmelden
        ///   abgelaufen  nur annehmen
        ///   aktiv       abmelden und mailen
        ///   sonst       nichts
        /// </summary>
        public static (bool Annehmen, bool Ablehnen, bool Abmelden, bool Mailen) Aktionen(SteuerberaterZugangsstand s) => s switch
        {
            SteuerberaterZugangsstand.Eingeladen => (true, true, true, false),
            SteuerberaterZugangsstand.Abgelaufen => (true, false, false, false),
            SteuerberaterZugangsstand.Aktiv => (false, false, true, true),
            _ => (false, false, false, false),
        };

        /// <summary>
        /// Die weiche Fachlichkeit, die im Ergebnis einer Einladung steckt statt im Fehler.
        /// </summary>
        public static IReadOnlyList<string> FachlicheCodes { get; } = new[] { "mitglied", "schon_eingeladen", "grenze", "zu_oft" };

        /// <summary>
        /// Die protokollierten Ereignisse.
        /// </summary>
        public static IReadOnlyList<string> Ereignisarten { get; } = new[]
        {
            "einladung_angelegt", "einladung_erneut", "einladung_zurueckgezogen",
            "freigaben_geaendert", "zugang_entzogen", "einladung_angenommen", "einladung_abgelehnt", "mandant_geoeffnet",
        };
    }
}
