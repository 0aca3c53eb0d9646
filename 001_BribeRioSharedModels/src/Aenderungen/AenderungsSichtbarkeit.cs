using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Die Leserechte an einer Sicht auf die Änderungen: welche Bereiche und
    /// wessen Änderungen (Alle/Eigene).
    /// </summary>
    public sealed record AenderungsBetrachter(
        Guid? BenutzerId,
        int? MitarbeiterId,
        bool AlleSehen,
        IReadOnlySet<AenderungsBereich> Bereiche,
        bool EinkaufPreiseSehen = false)
    {
    }

    public static class AenderungsSichtbarkeit
    {
        public static bool DarfSehen(Aenderung a, AenderungsBetrachter betrachter)
        {
            if (a is null || betrachter is null) return false;
            // The area check comes first, so AlleSehen never widens the allowed areas; an empty
            // set hides everything.
            if (!betrachter.Bereiche.Contains(a.Bereich)) return false;

            // Alle sehen nur, wenn das Recht mitgegeben ist, sonst nur die eigenen
            if (!betrachter.AlleSehen) return IstEigene(a, betrachter);
            return true;
        }

        /// <summary>
        /// Eigene sind nur Änderungen mit der Urheberart Person, bei denen entweder
        /// die Benutzerkennung oder die Mitarbeiternummer des Betrachters übereinstimmt.
        /// </summary>
        public static bool IstEigene(Aenderung a, AenderungsBetrachter betrachter)
        {
            if (a.Urheber != AenderungsUrheber.Person) return false;

            // An empty Guid or a non-positive number counts as unset, so two unset ids never make
            // a change one's own.
            if (betrachter.BenutzerId is { } bid && bid != Guid.Empty
                && a.BenutzerId == bid) return true;

            if (betrachter.MitarbeiterId is { } mid && mid > 0
                && a.MitarbeiterId == mid) return true;

            return false;
        }
    }
}
