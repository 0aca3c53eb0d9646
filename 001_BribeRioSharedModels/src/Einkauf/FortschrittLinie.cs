using System.Collections.Generic;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Ein Punkt der Fortschrittslinie einer Bestellung.
/// </summary>
public sealed class FortschrittPunkt
{
    internal FortschrittPunkt(int nummer, double x, FortschrittPunktTon ton)
    {
        Nummer = nummer;
        X = x;
        Ton = ton;
    }

    /// <summary>1 am Anfang.</summary>
    public int Nummer { get; }

    /// <summary>Die Mitte des Punktes in der Zeichenflaeche.</summary>
    public double X { get; }

    public FortschrittPunktTon Ton { get; }

    /// <summary>Der linke Rand des Punktes in der Zeichenflaeche.</summary>
    public double Links => X - Durchmesser / 2;

    /// <summary>
    /// Every point sits on the same axis, so its top edge depends only on AchseY.
    /// </summary>
    public double Oben => FortschrittStrahl.AchseY - Durchmesser / 2;

    /// <summary>Der Durchmesser, einheitlich fuer alle Punkte.</summary>
    public double Durchmesser => 6;
}

/// <summary>
/// Ein Punkt der Verzweigung.
/// </summary>
public sealed class FortschrittAstPunkt
{
    internal FortschrittAstPunkt(double x, StationZustand zustand, StationTon ton, string textSchluessel)
    {
        X = x;
        Zustand = zustand;
        Ton = ton;
        TextSchluessel = textSchluessel;
    }

    public double X { get; }

    public StationZustand Zustand { get; }

    public StationTon Ton { get; }

    public string TextSchluessel { get; }

    public double Links => X - Durchmesser / 2;

    public double Oben => FortschrittStrahl.AstY - Durchmesser / 2;

    public double Durchmesser => 6;
}

/// <summary>
/// Die Geometrie der Fortschrittslinie: der Strahl von links nach rechts, der
/// Abzweig nach unten und die Stationen darunter.
/// </summary>
public sealed class FortschrittStrahl
{
    public const double Breite = 160;
    public const double ErsterPunktX = 8;
    public const double LetzterPunktX = 152;
    public const double AchseY = 8;
    public const double AstY = 30;
    public const double AstEndeX = 148;
    public const double AstAnlauf = 26;
    public const double AstPunktAbstand = 14;
    public const double PunktRadius = 3;
    public const double HoeheSchlicht = 16;
    public const double HoeheMitAst = 48;

    private FortschrittStrahl(
        IReadOnlyList<FortschrittPunkt> punkte,
        FortschrittPunktTon ton,
        double fortschrittBisX,
        bool hatAst,
        double astAbzweigX,
        IReadOnlyList<FortschrittAstPunkt> astPunkte,
        double astBisX)
    {
        Punkte = punkte;
        Ton = ton;
        FortschrittBisX = fortschrittBisX;
        HatAst = hatAst;
        AstAbzweigX = astAbzweigX;
        AstPunkte = astPunkte;
        AstBisX = astBisX;
    }

    /// <summary>Der Strahl dieser Bestellung aus Stufenzahl und erreichtem Stand.</summary>
    public static FortschrittStrahl Baue(int stufenzahl, int erreichteStufen, bool istFertig, bool hatAst, IReadOnlyList<EinkaufStation>? astStationen = null)
    {
        // At least two points, so that anzahl - 1 is never zero.
        int anzahl = Math.Max(2, stufenzahl);
        int erreicht = Math.Clamp(erreichteStufen, 0, anzahl);
        // Points are spaced evenly between 8 and 152. For example, 5 stages give a step of 144 / 4
        // = 36, so the points sit at 8, 44, 80, 116 and 152.
        double schritt = (LetzterPunktX - ErsterPunktX) / (anzahl - 1);

        var punktliste = new FortschrittPunkt[anzahl];
        for (int index = 0; index < anzahl; index++)
        {
            punktliste[index] = new FortschrittPunkt(index + 1, ErsterPunktX + index * schritt, TonFuer(index, erreicht, istFertig));
        }

        // Der Abzweig sitzt am erreichten Punkt, mindestens am ersten.
        double abzweig = erreicht <= 0 ? ErsterPunktX : punktliste[erreicht - 1].X;
        // The branch takes the tone the first point would have, which is offen while nothing is
        // reached.
        FortschrittPunktTon astTon = TonFuer(0, erreicht, istFertig);

        // Without stations, or with an empty list, the branch is drawn with no station points.
        IReadOnlyList<EinkaufStation>? stationen = hatAst && astStationen is not null && astStationen.Count > 0 ? astStationen : null;

        // Damit die Stationen Platz haben, rueckt der Abzweig hoechstens so weit
        // nach rechts, wie die Stationen es erlauben.
        double astStellenMax = AstEndeX - AstAnlauf - (stationen is null ? 0 : (stationen.Count - 1) * AstPunktAbstand);
        // The upper bound is held at ErsterPunktX or more, so Clamp never gets a max below its
        // min. For example, 4 stations give 148 - 26 - 42 = 80, and the anchor stays at 80 or
        // less.
        double astAnker = Math.Clamp(abzweig, ErsterPunktX, Math.Max(ErsterPunktX, astStellenMax));

        IReadOnlyList<FortschrittAstPunkt> astPunkte = BaueAstPunkte(stationen, astAnker);
        double astBis = AstEndeX;
        // Walk from the right: the branch is reached up to the last station that is not open. If
        // every station is open, it is reached only to the end of the run-in.
        for (int index = astPunkte.Count - 1; index >= 0; index--)
        {
            if (astPunkte[index].Zustand != StationZustand.Offen)
            {
                astBis = astPunkte[index].X;
                break;
            }

            if (index == 0)
            {
                astBis = astAnker + AstAnlauf;
            }
        }

        return new FortschrittStrahl(punktliste, astTon, abzweig, hatAst, astAnker, astPunkte, astBis);
    }

    /// <summary>Die Stationen auf der Achse hinter dem Abzweig, in Reihenfolge.</summary>
    private static IReadOnlyList<FortschrittAstPunkt> BaueAstPunkte(IReadOnlyList<EinkaufStation>? stationen, double abzweig)
    {
        if (stationen is null)
        {
            return [];
        }

        double anfang = abzweig + AstAnlauf;
        // A single station gets step 0 and is placed at AstEndeX.
        double schritt = stationen.Count > 1 ? (AstEndeX - anfang) / (stationen.Count - 1) : 0;
        var punktliste = new FortschrittAstPunkt[stationen.Count];
        for (int index = 0; index < stationen.Count; index++)
        {
            double x = stationen.Count == 1 ? AstEndeX : anfang + index * schritt;
            punktliste[index] = new FortschrittAstPunkt(x, stationen[index].Zustand, stationen[index].Ton, stationen[index].TextSchluessel);
        }

        return punktliste;
    }

    private static FortschrittPunktTon TonFuer(int index, int erreicht, bool istFertig)
    {
        // Points at or past the reached count are open, so erreicht = 0 leaves every point open.
        if (index >= erreicht)
        {
            return FortschrittPunktTon.Offen;
        }

        if (istFertig)
        {
            return FortschrittPunktTon.Fertig;
        }

        // Only the first point reached counts as resting. Once two or more are reached, the
        // reached points count as running.
        return erreicht > 1 ? FortschrittPunktTon.Laufend : FortschrittPunktTon.Ruhend;
    }

    /// <summary>Die Punkte des Strahls in Reihenfolge.</summary>
    public IReadOnlyList<FortschrittPunkt> Punkte { get; }

    /// <summary>Der Ton der erreichten Strecke.</summary>
    public FortschrittPunktTon Ton { get; }

    /// <summary>Bis wohin die Erreicht-Strecke den Strahl faerbt.</summary>
    public double FortschrittBisX { get; }

    /// <summary>Ob ein Ast gefuehrt wird — dann ist die Linie hoeher.</summary>
    public bool HatAst { get; }

    /// <summary>Der Abzweig unter dem erreichten Punkt.</summary>
    public double AstAbzweigX { get; }

    /// <summary>Linie oder Linie mit Ast.</summary>
    public double Hoehe => HatAst ? HoeheMitAst : HoeheSchlicht;

    /// <summary>Erreicht-Strecke als SVG-Pfad — leer, solange nur der erste Punkt erreicht ist.</summary>
    public string ErreichtPfad => FortschrittBisX > ErsterPunktX ? Linie(ErsterPunktX, AchseY, FortschrittBisX, AchseY) : string.Empty;

    /// <summary>Rest-Strecke als SVG-Pfad — leer, wenn der letzte Punkt schon erreicht ist.</summary>
    public string RestPfad => FortschrittBisX < LetzterPunktX ? Linie(FortschrittBisX, AchseY, LetzterPunktX, AchseY) : string.Empty;

    /// <summary>
    /// When a branch is shown, the rest of the axis is dashed.
    /// </summary>
    public bool RestGestrichelt => HatAst;

    /// <summary>Die Stationen des Astes, auch die noch offenen.</summary>
    public IReadOnlyList<FortschrittAstPunkt> AstPunkte { get; }

    /// <summary>Bis wohin der Ast erreicht ist.</summary>
    public double AstBisX { get; }

    /// <summary>Der Abzweig als SVG-Pfad: die Kurve aus der Achse und die erste Strecke entlang des Astes.</summary>
    public string AstPfad => HatAst
        ? FormattableString.Invariant($"M {AstAbzweigX},{AchseY} C {AstAbzweigX + 18},{AchseY} {AstAbzweigX + 4},{AstY} {AstAbzweigX + AstAnlauf},{AstY} L {Math.Max(AstBisX, AstAbzweigX + AstAnlauf)},{AstY}")
        : string.Empty;

    /// <summary>Rest des Astes als SVG-Pfad — leer, wenn kein Ast oder der letzte Punkt schon erreicht ist.</summary>
    public string AstRestPfad => HatAst && AstBisX < AstEndeX ? Linie(AstBisX, AstY, AstEndeX, AstY) : string.Empty;

    /// <summary>
    /// The invariant culture is needed because a comma decimal separator would break the SVG
    /// numbers.
    /// </summary>
    private static string Linie(double x1, double y1, double x2, double y2) => FormattableString.Invariant($"M {x1},{y1} L {x2},{y2}");
}
