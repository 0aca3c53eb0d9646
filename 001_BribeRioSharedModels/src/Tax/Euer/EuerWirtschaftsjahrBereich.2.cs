using System.Globalization;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Der Bereich, in dem sich ein Wirtschaftsjahr bewegen darf: ein Jahr außerhalb wird auf die Grenzen
/// geklemmt, damit jeder daraus gebaute Stichtag darstellbar bleibt.</summary>
public static class EuerWirtschaftsjahrBereich
{
    /// <summary>Das früheste Wirtschaftsjahr.</summary>
    public const int FruehestesJahr = 1;

    /// <summary>Das späteste Wirtschaftsjahr; eins vor 9999, damit auch das Ende eines Wirtschaftsjahres mit
    /// späterem Beginnmonat noch darstellbar bleibt.</summary>
    public const int SpaetestesJahr = 9998;

    /// <summary>Das Wirtschaftsjahr auf den Bereich von <see cref="FruehestesJahr"/> bis <see cref="SpaetestesJahr"/>
    /// klemmen.</summary>
    public static int GezaehmtesJahr(int wirtschaftsjahr)
        => wirtschaftsjahr < FruehestesJahr ? FruehestesJahr
         : wirtschaftsjahr > SpaetestesJahr ? SpaetestesJahr
         : wirtschaftsjahr;

    /// <summary>Der 31.12. des geklemmten Wirtschaftsjahres.</summary>
    public static DateTime Aufloesungsstichtag(int wirtschaftsjahr)
        => new(GezaehmtesJahr(wirtschaftsjahr), 12, 31);

    /// <summary>Anfang und Ende eines Wirtschaftsjahres für die Jahresfilter, auf den Bereich geklemmt: vom Ersten
    /// des Beginnmonats bis zum Vortag desselben Tages im Folgejahr, beide eingeschlossen.</summary>
    public static (DateTime Von, DateTime Bis) Grenzen(int wirtschaftsjahr, WirtschaftsjahrAufloesung aufloesung)
    {
        // The year is clamped, so even year 9998 with a start month of 12 ends on 30.11.9999,
        // which DateTime can still represent.
        var yearBeginning = new DateTime(GezaehmtesJahr(wirtschaftsjahr), aufloesung.BeginnMonat, 1);

        // The end date is inclusive. For a start month of 7 in year 2024, the range is 01.07.2024
        // to 30.06.2025.
        return (yearBeginning, yearBeginning.AddYears(1).AddDays(-1));
    }

    /// <summary>Der Hinweis zum angezeigten Wirtschaftsjahr: ab welchem Monat geschnitten wird und woher die Angabe
    /// stammt. Die Auswahl liest das hinterlegte Wirtschaftsjahr und erklärt keines.</summary>
    public static string Hinweis(WirtschaftsjahrAufloesung aufloesung)
    {
        // The start month must be between 1 and 12; a value outside that range fails in the
        // DateTime constructor in Grenzen.
        var monat = EuerWirtschaftsjahrVorbehalt.MonatsNameOeffentlich(aufloesung.BeginnMonat);

        // The text always names the provenance and warns before the period is locked, so a January
        // start is never presented as confirmed.
        return $"Geschnitten wird mit einem Wirtschaftsjahr ab 1. {monat} — {Herkunftssatz(aufloesung)}. "
             + "Diese Auswahl LIEST das hinterlegte Wirtschaftsjahr und erklärt keines: ein abweichendes "
             + "Wirtschaftsjahr nach § 4a EStG lässt sich in diesem Programm nicht erfassen, und "
             + "dbo.firma_wirtschaftsjahr trägt für jede Firma den Januar aus einem Backfill. Prüfen Sie "
             + "die Herkunftsangabe, bevor Sie diesen Zeitraum festschreiben.";
    }

    /// <summary>Der Herkunftssatz allein, ohne die Verwendungszeile — für die Auswahl und jeden
    /// anderen Ort, der die Herkunft ZEIGT, statt eine Verwendung zu behaupten, die nie stattfand.</summary>
    public static string Herkunftssatz(WirtschaftsjahrAufloesung aufloesung)
        => aufloesung.Befund switch
        {
            WirtschaftsjahrBefund.Aufgeloest =>
                "aufgelöst aus der hinterlegten Zeile " + aufloesung.ZeileId + " in " + "dbo.firma_wirtschaftsjahr"
                + (string.IsNullOrWhiteSpace(aufloesung.Quelle)
                    ? " (diese Zeile trägt keine Herkunftsangabe)"
                    : " (Herkunft dieser Zeile: " + aufloesung.Quelle!.Trim() + ")"),

            WirtschaftsjahrBefund.ZeileUnbrauchbar =>
                "für diesen Stichtag ist eine Zeile in " + "dbo.firma_wirtschaftsjahr"
                + " hinterlegt, ihr Beginnmonat liegt aber außerhalb von 1 bis 12 und wurde verworfen statt geraten",

            WirtschaftsjahrBefund.NichtLesbar =>
                "die Angabe in " + "dbo.firma_wirtschaftsjahr"
                + " konnte nicht gelesen werden; ob dort ein abweichendes Wirtschaftsjahr steht, "
                + "ist damit OFFEN und nicht verneint",

            _ =>
                "für diesen Stichtag ist in " + "dbo.firma_wirtschaftsjahr" + " nichts hinterlegt",
        };

    /// <summary>Das geklemmte Jahr als Ziffernfolge, unabhängig von der Kultur.</summary>
    public static string JahrAlsText(int wirtschaftsjahr)
        => GezaehmtesJahr(wirtschaftsjahr).ToString(CultureInfo.InvariantCulture);
}
