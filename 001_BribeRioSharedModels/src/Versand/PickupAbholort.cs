/*
 * Holds pickup locations with their address parts and a one-line display text, plus a result type
 * that carries a success flag, an error message and the list of locations found.
 */
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Versand
{
    public class PickupAbholort
    {
        public string Id { get; set; } = "";
        public string? Name { get; set; }
        public string? Name2 { get; set; }
        public string? Strasse { get; set; }
        public string? Hausnummer { get; set; }
        public string? Plz { get; set; }
        public string? Ort { get; set; }

        /// <summary>Klartext — "Name Name2, Strasse Hausnummer, PLZ Ort"; leere Teile werden übersprungen.</summary>
        public string Anzeige => string.Join(", ", new[]
        {
            Zeile(Name, Name2), Zeile(Strasse, Hausnummer), Zeile(Plz, Ort)
        }.Where(t => t.Length > 0));

        /// <summary>
        /// Trims each non-blank part and joins the parts with single spaces. If every part is blank
        /// it returns "", which Anzeige then drops. For example, (" 12345 ", "Town") gives "12345
        /// Town".
        /// </summary>
        internal static string Zeile(params string?[] teile)
            => string.Join(" ", teile
                .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!.Trim()));
    }

    public class PickupAbholorteResult
    {
        public bool Erfolg { get; set; }
        public string? FehlerMeldung { get; set; }
        public List<PickupAbholort> Abholorte { get; set; } = new();
    }
}
