/*
 * Derives a label's state from its QR code record and tests that state against filters and
 * free-text search. The same class turns label formats into millimetre sizes and plans print
 * sheets. BogenRaster computes how many labels fit per page, and Bogen uses it to place each
 * label's original index on pages, one format at a time. All members are stateless, so they can be
 * called in any order.
 */
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Models;

namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Reine Regeln des QR-Etiketten-Drucks: Zustandsableitung, Format-Maße, Seitenbogen-Aufteilung.
/// </summary>
public static class QrEtikettRegeln
{
    /// <summary>Höchstgrenze einer einzelnen QR-Etiketten-Erzeugung.</summary>
    public const int HoechstanzahlJeErzeugung = 1000;

    /// <summary>Ableitung des Etikettenstatus aus dem QR-Code.</summary>
    public static QrEtikettZustand Zustand(LagerplatzQrCode? qr)
    {
        if (qr is null)
        {
            return QrEtikettZustand.Neu;
        }

        // Archived and deactivated codes both count as deactivated. Otherwise assignment outranks
        // printing, and a code counts as printed if its status says so or a print date exists.
        return qr.Status switch
        {
            QrCodeStatus.Archiviert => QrEtikettZustand.Deaktiviert,
            QrCodeStatus.Deaktiviert => QrEtikettZustand.Deaktiviert,
            QrCodeStatus.Ersetzt => QrEtikettZustand.Ersetzt,
            _ => qr.IstZugeordnet
                 ? QrEtikettZustand.Zugeordnet
                 : qr.Status == QrCodeStatus.Gedruckt || qr.DruckDatum.HasValue
                     ? QrEtikettZustand.Gedruckt
                     : QrEtikettZustand.Neu,
        };
    }

    public static bool IstFrei(QrEtikettZustand zustand) =>
        zustand is QrEtikettZustand.Neu or QrEtikettZustand.Gedruckt;

    public static bool IstInaktiv(QrEtikettZustand zustand) =>
        zustand is QrEtikettZustand.Deaktiviert or QrEtikettZustand.Ersetzt;

    /// <summary>
    /// Any filter value not listed here lets every state through.
    /// </summary>
    public static bool PasstZuFilter(QrEtikettZustand zustand, QrEtikettFilter filter) => filter switch
    {
        QrEtikettFilter.Ungedruckt => zustand == QrEtikettZustand.Neu,
        QrEtikettFilter.Gedruckt => zustand == QrEtikettZustand.Gedruckt,
        QrEtikettFilter.Zugeordnet => zustand == QrEtikettZustand.Zugeordnet,
        QrEtikettFilter.Inaktiv => IstInaktiv(zustand),
        _ => true,
    };

    /// <summary>Freitextsuche über Code, Bemerkung und ZIEL-Lagerplatz.</summary>
    public static bool PasstZurSuche(LagerplatzQrCode qr, LagerOrt? lagerplatz, string? suche)
    {
        if (qr is null)
        {
            return false;
        }

        // An empty or blank search matches every code; a null code never matches.
        if (string.IsNullOrWhiteSpace(suche))
        {
            return true;
        }

        var text = string.Join(" ", new[]
        {
            qr.Code,
            qr.Bemerkung,
            lagerplatz?.Anzeigename,
            lagerplatz?.Name,
            lagerplatz?.Kurzcode,
            lagerplatz?.TechnischeId,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // Splitting on an empty separator array splits on whitespace. Every term must occur
        // somewhere in the joined text, so "A1 regal" needs both words, case-insensitively.
        return suche.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)
                    .All(teil => text.IndexOf(teil, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }

    /// <summary>
    /// Etikettenmaße in Millimetern: Klein 150×90, Mittel 280×140, Groß 420×200.
    /// </summary>
    public static (double BreiteMm, double HoeheMm) Groesse(EtikettenFormat format) => format switch
    {
        EtikettenFormat.Klein => (150, 90),
        EtikettenFormat.Gross => (420, 200),
        _ => (280, 140),
    };

    /// <summary>
    /// Etiketten-Raster mit Seitenrändern und gleichmäßigen Abständen, mindestens ein Etikett
    /// je Richtung. Liefert (spalten, zeilen) je Seite.
    /// </summary>
    public static (int Spalten, int Zeilen) BogenRaster(double seitenBreite, double seitenHoehe,
        double etikettBreite, double etikettHoehe, double rand, double abstand)
    {
        // The usable length is the page minus both margins. n labels need n widths plus n−1 gaps,
        // so adding one gap to both sides gives the count. For a page of 1000, margin 50, label
        // 280 and gap 20: (900+20)/300 = 3.06, so 3 labels.
        int Anzahl(double seite, double etikett, double b, double a)
        {
            var nutzbar = seite - 2 * b;
            // A label that is larger than the usable area, or has no positive size, still gets one
            // slot per page.
            if (etikett <= 0 || nutzbar < etikett)
            {
                return 1;
            }

            return Math.Max(1, (int)Math.Floor((nutzbar + a) / (etikett + a)));
        }

        return (Anzahl(seitenBreite, etikettBreite, rand, abstand),
                Anzahl(seitenHoehe, etikettHoehe, rand, abstand));
    }

    /// <summary>
    /// Zerlegt die Etikettenreihenfolge in Bögen: je Format eigene Bögen, waagerecht mittig
    /// angeordnet, kein Etikett wird verkleinert.
    /// </summary>
    public static IReadOnlyList<QrBogenSeite> Bogen(IReadOnlyList<EtikettenFormat> formate,
        double seitenBreite, double seitenHoehe, double rand, double abstand)
    {
        var ergebnis = new List<QrBogenSeite>();
        if (formate is null || formate.Count == 0)
        {
            return ergebnis;
        }

        // Grouping keeps the formats in order of first appearance and remembers each label's
        // position in the input, so callers can map slots back to their labels.
        foreach (var gruppe in formate.Select((format, index) => (format, index)).GroupBy(t => t.format))
        {
            var (breite, hoehe) = Groesse(gruppe.Key);
            var (spalten, zeilen) = BogenRaster(seitenBreite, seitenHoehe, breite, hoehe, rand, abstand);
            var planung = spalten * zeilen;

            // Centres the row across the full page width. With width 1000, 3 columns of 280 and
            // gap 20, the row spans 880, so the first label starts at 60.
            var rand2 = Math.Max(0, (seitenBreite - (spalten * breite + (spalten - 1) * abstand)) / 2);
            var positionen = gruppe.Select(t => t.index).ToList();

            // Each page takes up to columns×rows labels of one format. A remainder opens a further
            // page, so 7 labels on a 3×2 grid give two pages.
            for (var basis = 0; basis < positionen.Count; basis += planung)
            {
                var platze = new List<QrBogenPlatz>();
                for (var n = 0; n < planung && basis + n < positionen.Count; n++)
                {
                    // Slots fill row by row: n % columns picks the column and n / columns picks
                    // the row. Rows start at the top margin and are not centred vertically.
                    platze.Add(new QrBogenPlatz(positionen[basis + n],
                        rand2 + (n % spalten) * (breite + abstand),
                        rand + (n / spalten) * (hoehe + abstand)));
                }

                ergebnis.Add(new QrBogenSeite(gruppe.Key, platze));
            }
        }

        return ergebnis;
    }

    /// <summary>
    /// Zielformat des kombinierten Druckdialogs: das häufigste Format, bei Gleichstand das
    /// breitere; ohne Formate Mittel.
    /// </summary>
    public static EtikettenFormat HaeufigstesFormat(IEnumerable<EtikettenFormat>? formate)
    {
        // On equal counts the wider format wins, so two small and two large labels give the large
        // format; no input gives the medium format.
        return (formate ?? Enumerable.Empty<EtikettenFormat>())
            .GroupBy(f => f)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => Groesse(g.Key).BreiteMm)
            .Select(g => g.Key)
            .DefaultIfEmpty(EtikettenFormat.Mittel)
            .First();
    }
}
