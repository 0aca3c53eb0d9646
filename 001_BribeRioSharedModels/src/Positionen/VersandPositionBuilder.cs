using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Positionen;

/// <summary>
/// Legt Versandpositionen an und erkennt sie wieder. Die Bezeichnung lautet "Versandkosten"
/// oder, mit Versandart, "Versandkosten (DHL Paket)".
/// </summary>
public static class VersandPositionBuilder
{
    private const string Praefix = "Versandkosten";

    public static bool IstVersandBezeichnung(string? bezeichnung)
        => bezeichnung != null && bezeichnung.Trim().StartsWith(Praefix, StringComparison.OrdinalIgnoreCase);

    public static bool IstVersandposition(Produkt p)
        => p != null && (p.IstVersand || IstVersandBezeichnung(p.Bezeichnung));

    /// <summary>Die Versandart aus "Versandkosten (…)"; ohne Klammer null.</summary>
    public static string? DienstAus(string? bezeichnung)
    {
        var text = bezeichnung?.Trim();
        if (!IstVersandBezeichnung(text)) return null;
        var auf = text!.IndexOf('(');
        var zu = text.LastIndexOf(')');
        if (auf < 0 || zu <= auf + 1) return null;
        var dienst = text.Substring(auf + 1, zu - auf - 1).Trim();
        return dienst.Length == 0 ? null : dienst;
    }

    /// <summary>Eine Versandposition zum Bruttobetrag und Steuersatz.</summary>
    public static Produkt Erzeuge(decimal versandBrutto, decimal ust, string? shippingService)
    {
        return new Produkt
        {
            ProduktID = 0,
            SelectedAnzahl = 1m,
            Einheit = "",
            ZeilentypEnum = Zeilentyp.Versand,
            Bezeichnung = string.IsNullOrWhiteSpace(shippingService) ? Praefix : $"{Praefix} ({shippingService.Trim()})",
            UmsatzsteuerProzent = ust,
            VerkaufspreisBrutto = versandBrutto,
            VerkaufspreisNetto = Math.Round(versandBrutto / (1m + ust / 100m), 2, MidpointRounding.AwayFromZero),
        };
    }

    /// <summary>
    /// Teilt die Versandkosten nach dem Bruttowert der Waren je Steuersatz auf, eine Position
    /// je Satz; der letzte Anteil nimmt den Rundungsrest. Ohne Warenwert eine Position zum Belegsatz.
    /// </summary>
    public static List<Produkt> ErzeugeAnteile(IEnumerable<Produkt> waren, decimal versandBrutto, decimal belegUst, string? shippingService)
    {
        var je = (waren ?? Enumerable.Empty<Produkt>())
            .Where(p => p != null && !p.IstLeerzeile && !IstVersandposition(p))
            .GroupBy(p => p.UmsatzsteuerProzent)
            .Select(g => (Satz: g.Key, Wert: g.Sum(p => p.GetBruttoPreis)))
            .Where(x => x.Wert > 0m)
            .OrderByDescending(x => x.Satz)
            .ToList();

        var summe = je.Sum(x => x.Wert);
        if (je.Count <= 1 || summe <= 0m)
            return new List<Produkt> { Erzeuge(versandBrutto, je.Count == 1 ? je[0].Satz : belegUst, shippingService) };

        var ergebnis = new List<Produkt>();
        var verteilt = 0m;
        for (var i = 0; i < je.Count; i++)
        {
            var anteil = i == je.Count - 1
                ? versandBrutto - verteilt
                : Math.Round(versandBrutto * je[i].Wert / summe, 2, MidpointRounding.AwayFromZero);
            verteilt += anteil;
            ergebnis.Add(Erzeuge(anteil, je[i].Satz, shippingService));
        }
        return ergebnis;
    }
}
