namespace BribeRio.SharedModels.Einkauf;

/// <summary>Ein Punkt im Stammstrahl.</summary>
public sealed class FortschrittPunkt
{
    /// <summary>
    /// Punkte are built inside FortschrittStrahl.Baue with X already on the stem scale.
    /// </summary>
    internal FortschrittPunkt(int nummer, double x, FortschrittPunktTon ton)
    {
        Nummer = nummer;
        X = x;
        Ton = ton;
    }

    /// <summary>Ordnungszahl der Stufe im Stammstrahl, von eins an.</summary>
    public int Nummer { get; }

    public double X { get; }

    public FortschrittPunktTon Ton { get; }

    /// <summary>Linker Rand, damit der Punkt mittig auf X sitzt.</summary>
    public double Links => X - Radius;

    /// <summary>
    /// Centres the point vertically on the stem axis.
    /// </summary>
    public double Oben => FortschrittStrahl.AchseY - Radius;

    public double Durchmesser => Radius * 2;

    /// <summary>Halber Durchmesser.</summary>
    private const double Radius = FortschrittStrahl.PunktRadius;
}

/// <summary>
/// Ein Punkt des Astes, auf der eigenen Achse unterhalb des Stamms.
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

    /// <summary>Linker Rand, damit der Punkt mittig auf X und auf der Astachse sitzt.</summary>
    public double Links => X - Radius;

    public double Oben => FortschrittStrahl.AstY - Radius;

    public double Durchmesser => Radius * 2;

    /// <summary>Halber Durchmesser.</summary>
    private const double Radius = FortschrittStrahl.PunktRadius;
}

/// <summary>
/// Geometrie des Fortschrittsstrahls: ein Stamm von links nach rechts und optional ein Ast darunter.
/// Die Pfade werden als Pfad-Daten in invarianter Schreibweise geliefert.
/// </summary>
public sealed class FortschrittStrahl
{
    /// <summary>
    /// Drawing units. The stem runs from 8 to 152, a length of 144, which is the literal used in
    /// Baue.
    /// </summary>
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
        IReadOnlyList<FortschrittPunkt> punkte, FortschrittPunktTon ton, double fortschrittBisX,
        bool hatAst, double astAbzweigX, IReadOnlyList<FortschrittAstPunkt> astPunkte, double astBisX)
    {
        Punkte = punkte;
        Ton = ton;
        FortschrittBisX = fortschrittBisX;
        HatAst = hatAst;
        AstAbzweigX = astAbzweigX;
        AstPunkte = astPunkte;
        AstBisX = astBisX;
    }

    /// <summary>
    /// Baut den Strahl aus <paramref name="stufenzahl"/> Stufen, von denen
    /// <paramref name="erreichteStufen"/> erreicht sind.
    /// </summary>
    /// <remarks>
    /// <paramref name="astStationen"/>: die Stationen des Astes; beruecksichtigt nur mit
    /// <paramref name="hatAst"/> und wenn mindestens eine Station vorhanden ist.
    /// </remarks>
    public static FortschrittStrahl Baue(
        int stufenzahl, int erreichteStufen, bool istFertig, bool hatAst,
        IReadOnlyList<EinkaufStation>? astStationen = null)
    {
        // At least two stages, so the divisor is never zero. For example, 5 stages give a span of
        // 36 and points at 8, 44, 80, 116, 152.
        var zahl = Math.Max(2, stufenzahl);
        var erreicht = Math.Clamp(erreichteStufen, 0, zahl);
        var spannweite = 144d / (zahl - 1);

        var punkte = new FortschrittPunkt[zahl];
        for (var i = 0; i < zahl; i++)
            punkte[i] = new FortschrittPunkt(i + 1, ErsterPunktX + i * spannweite, TonFuer(i, erreicht, istFertig));

        // With nothing reached, progress ends on the first point and ErreichtPfad is empty.
        var fortschrittBisX = erreicht == 0 ? ErsterPunktX : punkte[erreicht - 1].X;
        // The tone of index 0 stands for the whole stem. It is Offen if nothing is reached, Fertig
        // when done, Laufend from two reached stages, otherwise Ruhend.
        var tonGanzerStrahl = TonFuer(0, erreicht, istFertig);

        var stationen = hatAst && astStationen is { Count: > 0 } ? astStationen : null;

        // Die Abzweigung liegt hoechstens so weit rechts, dass Anlauf und alle Astpunkte vor dem Astende Platz finden.
        var abzweigBis = AstEndeX - AstAnlauf - (stationen is null ? 0 : (stationen.Count - 1) * AstPunktAbstand);
        // Math.Max keeps the clamp range valid when many stations push abzweigBis below the first
        // point. For example, 4 stations give 148 - 26 - 42 = 80, so progress at 116 branches at
        // 80.
        var abzweig = Math.Clamp(fortschrittBisX, ErsterPunktX, Math.Max(ErsterPunktX, abzweigBis));
        var astPunkte = BaueAstPunkte(stationen, abzweig);

        // Der Ast reicht bis zum letzten Punkt, der nicht im Grundzustand ist; ist keiner so weit,
        // nur bis zum Ende des Anlaufs.
        var astBisX = AstEndeX;
        // Walks from the right, and the first non-default state ends the coloured part. Without
        // branch points, astBisX stays at AstEndeX.
        for (var i = astPunkte.Count - 1; i >= 0; i--)
        {
            if (astPunkte[i].Zustand != default)
            {
                astBisX = astPunkte[i].X;
                break;
            }

            if (i == 0) astBisX = abzweig + AstAnlauf;
        }

        return new FortschrittStrahl(punkte, tonGanzerStrahl, fortschrittBisX, hatAst, abzweig, astPunkte, astBisX);
    }

    /// <summary>Verteilt die Stationen gleichmaessig zwischen Anlaufende und Astende.</summary>
    private static IReadOnlyList<FortschrittAstPunkt> BaueAstPunkte(
        IReadOnlyList<EinkaufStation>? stationen, double abzweig)
    {
        if (stationen is null) return Array.Empty<FortschrittAstPunkt>();

        var anfang = abzweig + AstAnlauf;
        // For example, a branch at 80 with 4 stations starts at 106 with spacing (148 - 106) / 3 =
        // 14, giving 106, 120, 134, 148.
        var abstand = stationen.Count > 1 ? (AstEndeX - anfang) / (stationen.Count - 1) : 0;

        var punkte = new FortschrittAstPunkt[stationen.Count];
        for (var i = 0; i < stationen.Count; i++)
        {
            // A single station sits at the branch end, not at the end of the run-in.
            var x = stationen.Count == 1 ? AstEndeX : anfang + i * abstand;
            var station = stationen[i];
            punkte[i] = new FortschrittAstPunkt(x, station.Zustand, station.Ton, station.TextSchluessel);
        }

        return punkte;
    }

    /// <summary>
    /// Points at or beyond the reached count are open. All reached points share one tone.
    /// </summary>
    private static FortschrittPunktTon TonFuer(int index, int erreicht, bool istFertig)
    {
        if (index >= erreicht) return FortschrittPunktTon.Offen;
        if (istFertig) return FortschrittPunktTon.Fertig;
        return erreicht > 1 ? FortschrittPunktTon.Laufend : FortschrittPunktTon.Ruhend;
    }

    /// <summary>Stammstufen in ihrer Reihenfolge.</summary>
    public IReadOnlyList<FortschrittPunkt> Punkte { get; }

    /// <summary>Ein Ton fuer den ganzen Strahl; siehe <see cref="FortschrittPunktTon"/>.</summary>
    public FortschrittPunktTon Ton { get; }

    /// <summary>X des letzten erreichten Punktes - bis hierhin faerbt sich der Strahl.</summary>
    public double FortschrittBisX { get; }

    /// <summary>Ob vom Stamm ein Ast ausgeht.</summary>
    public bool HatAst { get; }

    /// <summary>X, an dem der Ast vom Stamm abzweigt.</summary>
    public double AstAbzweigX { get; }

    /// <summary>Hoehe der Darstellung: mit Ast groesser, denn der Ast liegt unterhalb des Stamms.</summary>
    public double Hoehe => HatAst ? HoeheMitAst : HoeheSchlicht;

    /// <summary>
    /// An empty string means nothing to draw for that part.
    /// </summary>
    public string ErreichtPfad => FortschrittBisX <= ErsterPunktX ? "" : Linie(ErsterPunktX, AchseY, FortschrittBisX, AchseY);

    public string RestPfad => FortschrittBisX >= LetzterPunktX ? "" : Linie(FortschrittBisX, AchseY, LetzterPunktX, AchseY);

    /// <summary>Der Rest des Stamms wird gestrichelt, sobald ein Ast davon ausgeht.</summary>
    public bool RestGestrichelt => HatAst;

    /// <summary>Die Punkte des Astes.</summary>
    public IReadOnlyList<FortschrittAstPunkt> AstPunkte { get; }

    /// <summary>X, bis zu dem der Ast gefaerbt ist.</summary>
    public double AstBisX { get; }

    /// <summary>Abzweigung, Anlauf und erreichter Teil des Astes.</summary>
    public string AstPfad
    {
        get
        {
            if (!HatAst) return "";
            var x = AstAbzweigX;
            // A cubic curve leads from the stem down to the branch axis, then a line to the
            // coloured end. It runs at least to the end of the run-in, even when AstBisX lies
            // further left. Invariant culture keeps "." as the decimal separator.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "M {0},{1} C {2},{1} {3},{4} {5},{4} L {6},{4}",
                x, AchseY, x + 18, x + 4, AstY, x + AstAnlauf, Math.Max(AstBisX, x + AstAnlauf));
        }
    }

    /// <summary>
    /// Drawn only when the coloured part stops short of the branch end.
    /// </summary>
    public string AstRestPfad => HatAst && AstBisX < AstEndeX ? Linie(AstBisX, AstY, AstEndeX, AstY) : "";

    /// <summary>
    /// For example, Linie(8, 8, 44, 8) gives "M 8,8 L 44,8" in any UI culture.
    /// </summary>
    private static string Linie(double x1, double y1, double x2, double y2)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"M {x1},{y1} L {x2},{y2}");
}
