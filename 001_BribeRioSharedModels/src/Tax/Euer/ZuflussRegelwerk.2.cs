using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die Stichtagsangaben der Zehn-Tage-Regel und ihre Vorbehaltszeilen bzw.
/// Analyseblatt-Zeilen.
/// <para>
/// §-Referenzen an Code gelten ausschließlich für dieses Gesetz: § 11
/// Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG (Muster-IDs im Code:
/// <c>P11-*</c>).
/// </para>
/// </summary>
public static class ZuflussRegelwerk
{
    /// <summary>
    /// Rechtsgrundlage der Angaben im Regelwerk zum § 11 EStG.
    /// </summary>
    private const string P11 = "§ 11 Abs. 1 Satz 2, Abs. 2 Satz 2 EStG";

    /// <summary>
    /// Das Regelwerk der Zehn-Tage-Regel nach Auftrag — gültig von der
    /// Mindestzeit an, ohne Fristende: die Grenze der kurzen Zeit (10 Tage)
    /// und die Voraussetzung der Fälligkeit ohne Wert.
    /// </summary>
    public static AfaRegelwerk AusAuftrag() => new(new[]
    {
        new AfaRegel
        {
            // This id must match the key read in ZehnTageRegel.KurzeZeitTage; a change to one name
            // needs the same change in the other.
            RegelId = "P11-KURZE-ZEIT-TAGE",
            Bezeichnung = "Kurze Zeit um den Jahreswechsel",
            Wert = 10m,
            Einheit = AfaRegelEinheit.Tage,
            Rechtsgrundlage = P11,
            Quelle = "Auftrag vom 26.08.2026",
            GueltigVon = DateTime.MinValue,
            Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich,
        },
        new AfaRegel
        {
            RegelId = "P11-FAELLIGKEIT-VORAUSSETZUNG",
            Bezeichnung = "Faelligkeit innerhalb der kurzen Zeit",
            Einheit = AfaRegelEinheit.Unbekannt,
            Rechtsgrundlage = P11,
            Quelle = "Auftrag vom 26.08.2026",
            GueltigVon = DateTime.MinValue,
            Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich,
        },
    });

    /// <summary>
    /// Die Vorbehaltszeilen zur Zehn-Tage-Regel: die Zeile zur Grenze der
    /// kurzen Zeit und, wenn die Voraussetzung der Fälligkeit an einem der
    /// <paramref name="stichtage"/> offen ist, eine Zeile dazu samt Quelle.
    /// </summary>
    public static IReadOnlyList<string> Vorbehaltszeilen(
        AfaRegelwerk? regelwerk,
        IEnumerable<DateTime>? stichtage)
    {
        // With no rule set or no dates, no caveat lines are written at all, not even the line
        // about the limit.
        if (regelwerk == null || stichtage == null)
        {
            return Array.Empty<string>();
        }
        // Dates are cut to the day and duplicates removed, so several payments on the same day are
        // checked once.
        List<DateTime> tage = stichtage.Select(t => t.Date).Distinct().ToList();
        if (tage.Count == 0)
        {
            return Array.Empty<string>();
        }

        var zeilen = new List<string>();
        string grenze = AfaVorbehalt.Zeile(regelwerk, tage);
        if (!string.IsNullOrWhiteSpace(grenze))
        {
            zeilen.Add(grenze);
        }

        // Only the first open entry across the dates is reported, with its source, so one line is
        // written however many dates are open.
        if (tage.Select(t => regelwerk.ZumStichtag("P11-FAELLIGKEIT-VORAUSSETZUNG", t))
            .FirstOrDefault(r => r != null && r.Stand == AfaRegelStand.Offen) is { } offen)
        {
            zeilen.Add(
                "Die 10-Tage-Regel wurde nur angewandt, wenn die Zahlung im selben " +
                "Zeitraum auch fällig war; auch diese Voraussetzung ist hier nicht " +
                "amtlich belegt." +
                (string.IsNullOrWhiteSpace(offen.Quelle) ? string.Empty : " Quelle: " + offen.Quelle + "."));
        }
        return zeilen;
    }

    /// <summary>
    /// Die Analyseblatt-Zeile für Zahlungen im Jahreswechselfenster, an deren
    /// Belegen das Merkmal „regelmäßig wiederkehrend" nicht gesetzt ist.
    /// Ausdrücklich NICHT „nicht wiederkehrend": die Einordnung ist fachlich
    /// und wird nie geraten.
    /// </summary>
    public static string MerkmalNichtAngegebenZeile(
        int betroffeneZahlungen,
        bool vollesWirtschaftsjahr) =>
        $"§ 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG wurde auf keine der {betroffeneZahlungen} " +
        "Zahlungen im Zeitraum um den Jahreswechsel angewandt: an keinem der zugehörigen " +
        "Belege ist der Haken „regelmäßig wiederkehrend\" gesetzt. Das heißt „niemand hat " +
        "die Angabe gemacht\" und ausdrücklich nicht „diese Zahlungen sind es nicht\" — die " +
        "Einordnung ist fachlich und wird nicht geraten. Betroffene Zahlungen sind bei Bedarf " +
        "am Beleg zu kennzeichnen oder von Hand dem Jahr ihrer wirtschaftlichen Zugehörigkeit " +
        "zuzuordnen." +
        // Auf einem Blatt ohne volles Wirtschaftsjahr bleibt der Haken ohne Wirkung.
        (vollesWirtschaftsjahr
            ? string.Empty
            : " Auf DIESEM Blatt bliebe der Haken ohne Wirkung: es umfasst kein volles " +
              "Wirtschaftsjahr, und die Auswahl folgt hier allein dem Zahlungstag " +
              "(siehe die Zeile zum Berichtszeitraum). Er wirkt erst auf einem Blatt über " +
              "ein volles Wirtschaftsjahr.");

    /// <summary>
    /// Die Zeile zu Zahlungen ohne irgendeinen Erfassungsweg fürs Merkmal.
    /// Anders als <see cref="MerkmalNichtAngegebenZeile"/>: der Haken kann hier
    /// nie gesetzt werden, also heißt das nicht, er sei unterblieben — es
    /// heißt, § 11 Abs. 1 Satz 2 EStG bleibt für sie ein offener Punkt.
    /// </summary>
    public static string OhneErfassungswegZeile(int betroffeneZahlungen) =>
        $"Für {betroffeneZahlungen} Zahlungen im Zeitraum um den Jahreswechsel gibt es " +
        "für das Merkmal „regelmäßig wiederkehrend\" keinen Erfassungsweg: es wird nur am " +
        "Eingangsbeleg geführt, nicht an der Ausgangsrechnung und nicht an einer Zahlung " +
        "ohne Beleg. § 11 Abs. 1 Satz 2 EStG lässt sich für sie hier nicht entscheiden; " +
        "sie sind von Hand zu prüfen.";

    /// <summary>
    /// Ob die Zahlung an einem Eintrag hängt, an dem das Merkmal erfasst
    /// werden kann — nur der Eingangsbeleg.
    /// </summary>
    public static bool HatErfassungsweg(EuerTaxEvent? ereignis) =>
        ereignis != null &&
        ereignis.Quelle == BribeRio.SharedModels.Buchhaltung.EuerVorgangQuelle.Beleg &&
        ereignis.QuelleId > 0;
}
