using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Regelwerk und Vorbehaltszeilen zur 10-Tage-Regel für regelmäßig wiederkehrende
/// Zahlungen (§ 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG).
/// </summary>
public static class ZuflussRegelwerk
{
    private const string P11 = "§ 11 Abs. 1 Satz 2, Abs. 2 Satz 2 EStG";

    /// <summary>
    /// Das Regelwerk gemäß Auftrag: die Zahl der Tage und die Voraussetzung der
    /// Fälligkeit innerhalb der kurzen Zeit.
    /// </summary>
    public static AfaRegelwerk AusAuftrag()
        => new(
        [
            new AfaRegel
            {
                // ZehnTageRegel.KurzeZeitTage reads this id, so renaming it makes every check
                // report that the limit is not stored. GueltigVon MinValue makes the rule apply at
                // every date.
                RegelId         = "P11-KURZE-ZEIT-TAGE",
                Bezeichnung     = "Kurze Zeit um den Jahreswechsel",
                Wert            = 10m,
                Einheit         = AfaRegelEinheit.Tage,
                Rechtsgrundlage = P11,
                Quelle          = "Auftrag vom 26.08.2026",
                GueltigVon      = DateTime.MinValue,
                Wirkung         = AfaRegelWirkung.VerschiebtNurZeitlich
            },
            new AfaRegel
            {
                RegelId         = "P11-FAELLIGKEIT-VORAUSSETZUNG",
                Bezeichnung     = "Faelligkeit innerhalb der kurzen Zeit",
                Wert            = null,
                Einheit         = AfaRegelEinheit.Unbekannt,
                Rechtsgrundlage = P11,
                Quelle          = "Auftrag vom 26.08.2026",
                GueltigVon      = DateTime.MinValue,
                Wirkung         = AfaRegelWirkung.VerschiebtNurZeitlich
            }
        ]);

    /// <summary>
    /// Die Vorbehaltszeilen für die angegebenen Stichtage.
    /// </summary>
    public static IReadOnlyList<string> Vorbehaltszeilen(
        AfaRegelwerk regelwerk,
        IEnumerable<DateTime> stichtage)
    {
        // Null inputs give an empty list instead of an exception.
        if (regelwerk is null || stichtage is null)
        {
            return Array.Empty<string>();
        }
        // Times are dropped and the days deduplicated, so several timestamps on one day count
        // once. With no days there are no lines.
        var tage = stichtage.Select(t => t.Date).Distinct().ToList();
        if (tage.Count == 0) {
            return Array.Empty<string>();
        }

        var zeilen = new List<string>();
        var afa = AfaVorbehalt.Zeile(regelwerk, tage);
        if (!string.IsNullOrWhiteSpace(afa))
        {
            zeilen.Add(afa);
        }

        // Only the first day with an open due-date rule is used. The line appears once, however
        // many days are affected; null results are skipped.
        var faellig = tage.Select(t => regelwerk.ZumStichtag("P11-FAELLIGKEIT-VORAUSSETZUNG", t))
            .FirstOrDefault(r => r is { Stand: AfaRegelStand.Offen });
        if (faellig is not null)
        {
            zeilen.Add(
                "Die 10-Tage-Regel wurde nur angewandt, wenn die Zahlung im selben " +
                "Zeitraum auch fällig war; auch diese Voraussetzung ist hier nicht " +
                "amtlich belegt." +
                (string.IsNullOrWhiteSpace(faellig.Quelle)
                    ? string.Empty
                    : $" Quelle: {faellig.Quelle}."));
        }
        return zeilen;
    }

    /// <summary>
    /// Die Zeile für Zahlungen um den Jahreswechsel, an deren Beleg das Merkmal
    /// "regelmäßig wiederkehrend" nicht gesetzt ist.
    /// </summary>
    public static string MerkmalNichtAngegebenZeile(
        int betroffeneZahlungen,
        bool vollesWirtschaftsjahr)
        => string.Concat(
            $"§ 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG wurde auf keine der " +
            $"{betroffeneZahlungen} Zahlungen im Zeitraum um den Jahreswechsel " +
            $"angewandt: an keinem der zugehörigen Belege ist der Haken „regelmäßig " +
            $"wiederkehrend\" gesetzt. Das heißt „niemand hat die Angabe gemacht\" und " +
            $"ausdrücklich nicht „diese Zahlungen sind es nicht\" — die Einordnung ist " +
            $"fachlich und wird nicht geraten. Betroffene Zahlungen sind bei Bedarf am " +
            $"Beleg zu kennzeichnen oder von Hand dem Jahr ihrer wirtschaftlichen " +
            $"Zugehörigkeit zuzuordnen.",
            vollesWirtschaftsjahr
                ? string.Empty
                : " Auf DIESEM Blatt bliebe der Haken ohne Wirkung: es " +
                  "umfasst kein volles Wirtschaftsjahr, und die Auswahl " +
                  "folgt hier allein dem Zahlungstag (siehe die Zeile zum " +
                  "Berichtszeitraum). Er wirkt erst auf einem Blatt über ein " +
                  "volles Wirtschaftsjahr.");

    /// <summary>
    /// Die Zeile für Zahlungen um den Jahreswechsel, für die das Merkmal nicht erfasst
    /// werden kann, weil es nur am Eingangsbeleg geführt wird.
    /// </summary>
    public static string OhneErfassungswegZeile(int betroffeneZahlungen)
        => string.Concat(
            $"Für {betroffeneZahlungen} Zahlungen im Zeitraum um den Jahreswechsel gibt es ",
            "für das Merkmal „regelmäßig wiederkehrend\" keinen Erfassungsweg: es wird nur am " +
            "Eingangsbeleg geführt, nicht an der Ausgangsrechnung und nicht an einer Zahlung " +
            "ohne Beleg. § 11 Abs. 1 Satz 2 EStG lässt sich für sie hier nicht entscheiden; sie " +
            "sind von Hand zu prüfen.");

    /// <summary>
    /// Ob für das Ereignis das Merkmal "regelmäßig wiederkehrend" erfasst werden kann:
    /// nur bei einem Eingangsbeleg mit gültiger Id.
    /// </summary>
    public static bool HatErfassungsweg(EuerTaxEvent? ereignis)
        => ereignis is not null
           && ereignis.Quelle == EuerVorgangQuelle.Beleg
           && ereignis.QuelleId > 0;
}
