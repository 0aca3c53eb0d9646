namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Der Abgang eines Anlagegutes im Wirtschaftsjahr des Abgangs: Erlös und noch
/// abzuziehender Restbuchwert.
/// </summary>
/// <remarks>
/// § 4 Abs. 3 Satz 4 EStG: der Erlös zählt als Betriebseinnahme.
/// § 4 Abs. 3 Satz 3 EStG: der Restbuchwert des ausscheidenden Gutes wird nach § 7 EStG
/// ermittelt und abgezogen.
/// </remarks>
public sealed class Anlagenabgang
{
    /// <summary>Tag des Abgangs.</summary>
    public required DateTime AbgangDatum { get; init; }

    /// <summary>Wirtschaftsjahr des Abgangs.</summary>
    public required int Wirtschaftsjahr { get; init; }

    /// <summary>
    /// Proceeds of the disposal; never negative, since missing or negative input is set to 0.
    /// </summary>
    public required decimal Erloes { get; init; }

    /// <summary>Noch abzuziehender Buchwert (§ 4 Abs. 3 Satz 3 EStG).</summary>
    public required decimal Restbuchwert { get; init; }

    /// <summary>
    /// Im Abgangsjahr liegt eine Jahresscheibe mit Monaten vor.
    /// </summary>
    public bool JahresscheibeOffen { get; init; }

    public string Bezeichnung { get; init; } = string.Empty;

    /// <summary>Nachweis auf den Beleg hin.</summary>
    public required int QuellBelegId { get; init; }

    /// <summary>Erlös oder Restbuchwert ist ungleich null.</summary>
    public bool HatWirkung => Erloes != 0m || Restbuchwert != 0m;

    /// <summary>Beginn des Wirtschaftsjahres der Einnahmenüberschussrechnung, 1..12 (<see cref="AfaAnlagegut.WirtschaftsjahrBeginnMonat"/>, § 4a EStG).</summary>
    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;
}

/// <summary>
/// Ermittelt die Lage des Abgangs je Anlagegut.
/// </summary>
public static class AnlagenabgangRechner
{
    /// <summary>Erlös: § 4 Abs. 3 EStG.</summary>
    public const string GrundlageErloes = "§ 4 Abs. 3 EStG";

    /// <summary>Restbuchwert: § 4 Abs. 3 Satz 3 EStG (Abschreibung nach § 7 EStG).</summary>
    public const string GrundlageRestbuchwert = "§ 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG";

    /// <summary>
    /// Die Abgangslage eines Gutes oder <c>null</c>, wenn kein Gut oder kein Abgangsdatum vorliegt.
    /// </summary>
    public static Anlagenabgang? Lage(AfaAnlagegut? gut)
    {
        // Without a disposal date there is nothing to place in a fiscal year.
        if (gut is null || !gut.AbgangDatum.HasValue)
        {
            return null;
        }

        // A start month outside 1..12 falls back to January, the calendar year.
        var beginnMonat = gut.WirtschaftsjahrBeginnMonat is < 1 or > 12
            ? 1 : gut.WirtschaftsjahrBeginnMonat;
        var abgang = gut.AbgangDatum.Value.Date;
        // The fiscal year is derived from the disposal date, so a disposal in January with a July
        // start belongs to the year before.
        var wirtschaftsjahr = EuerPeriode.AusStichtag(abgang, beginnMonat).Wirtschaftsjahr;

        // Ein Gut im Sammelposten hat keinen eigenen Restbuchwert; es zählt nur der Erlös.
        if (gut.Methode == AfaMethode.Sammelposten)
        {
            return new Anlagenabgang
            {
                AbgangDatum = abgang,
                Wirtschaftsjahr = wirtschaftsjahr,
                Erloes = Positiv(gut.AbgangErloes),
                Restbuchwert = 0m,
                JahresscheibeOffen = false,
                Bezeichnung = gut.Bezeichnung ?? string.Empty,
                QuellBelegId = gut.QuellBelegId,
                WirtschaftsjahrBeginnMonat = beginnMonat
            };
        }

        var verlauf = Verlauf(gut);
        // Depreciation is cut off at the disposal year; what remains of the basis is the book
        // value still to deduct.
        var bisZumAbgang = AfaRechner.BisZumAbgang(verlauf, wirtschaftsjahr);

        return new Anlagenabgang
        {
            AbgangDatum = abgang,
            Wirtschaftsjahr = wirtschaftsjahr,
            Erloes = Positiv(gut.AbgangErloes),
            Restbuchwert = AfaRechner.Restbuchwert(gut.Bemessungsgrundlage, bisZumAbgang),
            JahresscheibeOffen = TraegtOffeneJahresscheibe(verlauf, wirtschaftsjahr),
            Bezeichnung = gut.Bezeichnung ?? string.Empty,
            QuellBelegId = gut.QuellBelegId,
            WirtschaftsjahrBeginnMonat = beginnMonat
        };
    }

    /// <summary>
    /// Collects the disposal situation of every asset that has a disposal date; null input yields
    /// an empty list.
    /// </summary>
    public static IReadOnlyList<Anlagenabgang> Alle(IEnumerable<AfaAnlagegut>? gueter)
    {
        var liste = new List<Anlagenabgang>();
        if (gueter is null)
        {
            return liste;
        }

        foreach (var gut in gueter)
        {
            var lage = Lage(gut);
            if (lage is not null)
            {
                liste.Add(lage);
            }
        }

        return liste;
    }

    private static IReadOnlyList<AfaScheibe> Verlauf(AfaAnlagegut gut) =>
        AfaEreignisFabrik.Verlauf(gut);

    /// <summary>
    /// Liegt im Abgangsjahr eine Jahresscheibe mit Monaten vor?
    /// </summary>
    private static bool TraegtOffeneJahresscheibe(
        IReadOnlyList<AfaScheibe> verlauf, int abgangsWirtschaftsjahr)
    {
        foreach (var scheibe in verlauf)
        {
            if (scheibe.Wirtschaftsjahr == abgangsWirtschaftsjahr && scheibe.Monate > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null, zero and negative amounts all become 0.
    /// </summary>
    private static decimal Positiv(decimal? betrag) =>
        betrag is > 0m ? betrag.Value : 0m;
}
