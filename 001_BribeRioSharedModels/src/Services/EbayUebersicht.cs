using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Lokal;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Was von einer eBay-Bestellung ins Marktplatz-Fenster gehört: ein kurzer
    /// Satz — wer, was, wie viel — ohne jedes Detail. Nur eine Zeile.
    /// <para>
    /// Kommt dieselbe Bestellung mehrfach, wird sie zu einer Zeile verdichtet.
    /// Sortiert wird nach dem Zeitpunkt.
    /// </para>
    /// </summary>
    public sealed class EbayBestellZeile
    {
        public string OrderId { get; init; } = "";
        public string Kaeufer { get; init; } = "";
        public decimal? Betrag { get; init; }
        public string Waehrung { get; init; } = "";
        public string Artikel { get; init; } = "";
        /// <summary>Wie viel der Rest der Bestellung sonst noch ist. So bleibt es
        /// in der einen Zeile auch dann ehrlich, wenn mehr dahinter steckt — und
        /// die Liste braucht kein zweites Feld dafür.</summary>
        public int WeitereArtikel { get; init; }
        /// <summary>
        /// The purchase time is converted to local time, or the import date if the order has none.
        /// This is the only sort key, and ZeitText compares it with a local "now".
        /// </summary>
        public DateTime Zeitpunkt { get; init; }
        public bool IstStorniert { get; init; }
    }

    /// <summary>
    /// Verdichtet den abgerufenen Bestand zu einer Zeile je Bestellung. Nicht in
    /// der Oberfläche, sondern hier in geteiltem Code — damit ist es auch ohne
    /// die Oberfläche prüfbar.
    /// </summary>
    public static class EbayLetzteBestellungen
    {
        /// <summary>Wie viele Zeilen standardmäßig gezeigt werden.</summary>
        public const int Vorgabe = 3;

        /// <summary>
        /// Aus dem abgerufenen Bestand. Sortiert nach dem Zeitpunkt, jüngste oben —
        /// es gibt keinen anderen sinnvollen Betrachtungspunkt als „was ist eben
        /// reingekommen".
        /// </summary>
        public static IReadOnlyList<EbayBestellZeile> Aus(IEnumerable<BribeRio.SharedModels.eBayOrder>? bestellungen, int hoechstens = Vorgabe)
        {
            // A zero or negative limit yields an empty list rather than an error, just like a
            // missing input.
            if (bestellungen == null || hoechstens <= 0) return Array.Empty<EbayBestellZeile>();

            // Erst nach der Bestellung verdichten, dann erst sortieren und kürzen:
            // sonst ginge die Mehrfach-Bestellung als mehrere Zeilen in das Fenster
            // und verdrängte die, die es eigentlich zeigen soll.
            return bestellungen
                .Where(b => b != null)
                .Select(Zeile)
                .GroupBy(z => string.IsNullOrWhiteSpace(z.OrderId) ? Guid.NewGuid().ToString() : z.OrderId)
                .Select(g => g.OrderByDescending(z => z.Zeitpunkt).First())
                .OrderByDescending(z => z.Zeitpunkt)
                .Take(hoechstens)
                .ToList();
        }

        public static EbayBestellZeile Zeile(BribeRio.SharedModels.eBayOrder bestellung)
        {
            // The order itself may be null. Every access below guards for that, so the line is
            // still built from the wrapper alone.
            var o = bestellung.Order;
            // Null positions are dropped before counting. With no positions the title is empty and
            // WeitereArtikel is 0.
            var positionen = o?.LineItems?.Where(p => p != null).ToList() ?? new();
            // A total that is missing or unparsable leaves Betrag null, and BetragText then shows
            // nothing.
            var betrag = Betrag(o?.PricingSummary?.Total);
            return new EbayBestellZeile
            {
                OrderId = (bestellung.OrderId ?? o?.OrderId ?? "").Trim(),
                Kaeufer = Kaeufer(o),
                Betrag = betrag,
                Waehrung = betrag == null ? "" : o!.PricingSummary!.Total!.Currency!.ToString(),
                Artikel = (positionen.FirstOrDefault()?.Title ?? "").Trim(),
                WeitereArtikel = Math.Max(0, positionen.Count - 1),
                Zeitpunkt = Zeitpunkt(bestellung),
                IstStorniert = !string.IsNullOrWhiteSpace(o?.CancelStatus?.CancelledDate),
            };
        }

        /// <summary>
        /// Der Name aus der Registrierungsanschrift des Käufers; fehlt er oder ist
        /// er leer, der Benutzername.
        /// </summary>
        public static string Kaeufer(BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management.OrderModel? o)
        {
            var name = o?.Buyer?.BuyerRegistrationAddress?.FullName;
            if (string.IsNullOrWhiteSpace(name)) name = o?.Buyer?.Username;
            return (name ?? "").Trim();
        }

        /// <summary>
        /// The value is parsed with the invariant culture whatever the UI culture is. "1,234.50"
        /// becomes 1234.50 and "12,50" does not mean twelve and a half.
        /// </summary>
        public static decimal? Betrag(BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management.Amount? betrag) =>
            betrag != null && decimal.TryParse(betrag.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
                ? v
                : null;

        /// <summary>
        /// Beim Kauf, nicht beim Import: nachgereichte Bestellungen kämen sonst
        /// unten ins Fenster, obwohl sie gerade da reingekommen sind. Ohne Zeitstempel
        /// gilt der Importzeitpunkt als bestes Ersatz — das Fenster muss immer ein
        /// Datum herzeigen.
        /// </summary>
        public static DateTime Zeitpunkt(BribeRio.SharedModels.eBayOrder bestellung) =>
            DateTimeOffset.TryParse(bestellung.Order?.CreationDate, CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var gekauft)
                ? gekauft.LocalDateTime
                : bestellung.ImportDatum;

        /// <summary>Für die Anzeige. EUR, USD und GBP bekommen ihr Zeichen, alles
        /// andere bleibt, wie es kam.</summary>
        public static string Waehrungszeichen(string? code) =>
            (code ?? "").ToUpperInvariant() switch
            {
                "EUR" => "€",
                "USD" => "$",
                "GBP" => "£",
                _ => code ?? "",
            };

        /// <summary>Ohne ausgewiesene Summe leer lassen, nicht raten — ein erfundener
        /// Betrag stünde da genauso zuversichtlich wie ein echter.</summary>
        public static string BetragText(EbayBestellZeile zeile, CultureInfo kultur) =>
            zeile.Betrag is not decimal b ? "" : $"{b.ToString("N2", kultur)} {Waehrungszeichen(zeile.Waehrung)}";

        /// <summary>Frisch bekommt die Uhrzeit, alles aus einem anderen Tag bekommt
        /// das Datum: „14:32" für heute, „07.06." für früher. Vergleich nach dem
        /// Datumsanteil — am 1. eines Monats ist das nicht dasselbe wie „Stunden her".</summary>
        public static string ZeitText(DateTime zeitpunkt, DateTime jetzt) =>
            zeitpunkt.Date == jetzt.Date ? zeitpunkt.ToString("HH:mm") : zeitpunkt.ToString("dd.MM.");
    }

    /// <summary>
    /// Was der eBay-Abschnitt des Marktplatz-Fensters braucht, von der
    /// Datenbank her berechnet.
    /// </summary>
    public sealed class EbayUebersicht
    {
        /// <summary>Die laufende Aufgabe, die am längsten läuft — bei mehreren
        /// Importen gleichzeitig wäre die Leiste sonst zappelig.</summary>
        public ImportTaskModel? Laufend { get; init; }
        /// <summary>
        /// With three running tasks this is 2. It is 0 both when one task is running and when none
        /// are.
        /// </summary>
        public int WeitereLaufende { get; init; }
        public ImportTaskModel? ZuletztBeendet { get; init; }
        /// <summary>
        /// Null when no planned task starts after jetztLokal, because Start is compared as local
        /// time.
        /// </summary>
        public DateTime? NaechsterAutoImport { get; init; }
        /// <summary>Ganze Tage bis zum Ablauf der Anmeldung, aufgerundet, mit
        /// höchstens <see cref="EbayUebersichtRechner.WarnschwelleTage"/>. null
        /// = unbekannt, zu weit weg oder noch nie abgerufen.</summary>
        public int? AnmeldungRestTage { get; init; }
        /// <summary>Die Anmeldung ist schon abgelaufen.</summary>
        public bool AnmeldungAbgelaufen { get; init; }
    }

    /// <summary>
    /// Der Zustandssatz unter dem eBay-Namen.
    /// </summary>
    public static class EbayUebersichtRechner
    {
        /// <summary>Vor dem Ablauf der Anmeldung wird nur in den letzten 30 Tagen
        /// gewarnt. Früher ist es Rauschen.</summary>
        public const int WarnschwelleTage = 30;

        /// <param name="aktive">Aufgaben, von denen die noch nicht abgeschlossenen
        /// als laufend gelten.</param>
        /// <param name="beendete">Aufgaben, von denen die zuletzt abgeschlossene
        /// genommen wird.</param>
        public static EbayUebersicht Berechne(IEnumerable<ImportTaskModel>? aktive,
                                              IEnumerable<ImportTaskModel>? beendete,
                                              IEnumerable<ImportTaskModel>? geplante,
                                              DateTime? anmeldungAblaufUtc,
                                              DateTime jetztLokal,
                                              DateTime jetztUtc)
        {
            // Ascending StartedAt puts the longest-running task first. That is the one shown, and
            // the rest only increase WeitereLaufende.
            var laufende = (aktive ?? Enumerable.Empty<ImportTaskModel>())
                .Where(t => t != null && t.CompeletedAt == null)
                .OrderBy(t => t.StartedAt)
                .ToList();
            // Tasks without CompeletedAt are skipped here even if they arrive in the finished
            // list.
            var letzter = (beendete ?? Enumerable.Empty<ImportTaskModel>())
                .Where(t => t != null && t.CompeletedAt != null)
                .OrderByDescending(t => t.CompeletedAt)
                .FirstOrDefault();
            // Die früheste geplante Aufgabe, deren Start noch in der Zukunft liegt.
            var naechster = (geplante ?? Enumerable.Empty<ImportTaskModel>())
                .Where(t => t != null && t.Start > jetztLokal)
                .OrderBy(t => t.Start)
                .Select(t => (DateTime?)t.Start)
                .FirstOrDefault();

            // Without a usable expiry date both values keep these defaults: unknown days, not
            // expired.
            int? rest = null;
            var abgelaufen = false;
            // Ein Ablaufdatum vor 2001 gilt als nicht gesetzt.
            if (anmeldungAblaufUtc is { } ablauf && ablauf.Year > 2000)
            {
                // TotalDays is fractional. 2.1 days left rounds up to 3, 30.0 gives 30, and 30.5
                // gives no warning.
                var tage = (ablauf - jetztUtc).TotalDays;
                // When the login is already expired, rest stays null, so callers check
                // AnmeldungAbgelaufen rather than a zero or negative day count.
                if (tage <= 0) abgelaufen = true;
                else if (tage <= WarnschwelleTage) rest = (int)Math.Ceiling(tage);
            }

            // Inputs that are null count as empty, so this always returns an object and never
            // throws for missing lists.
            return new EbayUebersicht
            {
                Laufend = laufende.FirstOrDefault(),
                WeitereLaufende = Math.Max(0, laufende.Count - 1),
                ZuletztBeendet = letzter,
                NaechsterAutoImport = naechster,
                AnmeldungRestTage = rest,
                AnmeldungAbgelaufen = abgelaufen,
            };
        }
    }
}
