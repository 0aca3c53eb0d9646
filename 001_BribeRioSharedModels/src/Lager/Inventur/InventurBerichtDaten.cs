using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager.Inventur
{
    /// <summary>
    /// Berichts-Schnappschuss einer körperlichen Inventur: Firmen- und
    /// Lagerort-Angaben, Durchführendenübersicht, Ergebnissummen und die
    /// positionsweise Zählliste.
    /// </summary>
    /// <remarks>
    /// Dokumentationshinweis: Der Bericht weist Mengen und daraus gebuchte
    /// Bestandsänderungen aus; eine bilanzielle Bewertung ist nicht Teil
    /// dieses Berichts.
    /// </remarks>
    public sealed record InventurBerichtDaten(
        string Firmenname,
        string FirmenAnschrift,
        string InventurNummer,
        string LagerortName,
        string LagerortKurzcode,
        DateTime? Stichtag,
        DateTime GestartetAm,
        DateTime? AbgeschlossenAm,
        string InventurTypAnzeige,
        string StatusAnzeige,
        string GestartetVonName,
        string? VerantwortlichVonName,
        string? GeprueftVonName,
        string? AbgeschlossenVonName,
        bool Blindzaehlung,
        string? AbschlussFehler,
        InventurZusammenfassung Zusammenfassung,
        IReadOnlyList<InventurBerichtPosition> Positionen,
        DateTime ErstelltAm,
        string ErstelltVonName)
    {
        /// <summary>Hinweis zum Inhalt des Berichts (Dokumentationshinweis).</summary>
        public const string Sachhinweis =
            "Dieser Bericht weist die körperlich festgestellten Mengen und die daraus gebuchten Bestandsänderungen nach. " +
            "Eine bilanzielle Bewertung ist nicht Teil dieses Berichts.";

        /// <summary>
        /// Hinweis zur Blindzählung: Zählgeräte und Personen ohne das Recht
        /// „Soll-Mengen trotz Blindzählung sehen" bekamen die Soll-Menge während
        /// der Zählung nicht angezeigt; wer das Recht hat, sah sie auch während
        /// der Zählung.
        /// </summary>
        public const string BlindzaehlungHinweis =
            "Diese Inventur wurde als Blindzählung durchgeführt: Zählgeräte und Personen ohne das Recht " +
            "„Soll-Mengen trotz Blindzählung sehen“ bekamen die Soll-Menge während der Zählung nicht angezeigt. " +
            "Wer dieses Recht hat, sieht sie auch während der Zählung.";

        /// <summary>
        /// Positionen mit Mengendifferenz zur Sollmenge.
        /// </summary>
        public IReadOnlyList<InventurBerichtPosition> Abweichungen =>
            Positionen.Where(p => p.HatDifferenz).ToList();
    }
}
