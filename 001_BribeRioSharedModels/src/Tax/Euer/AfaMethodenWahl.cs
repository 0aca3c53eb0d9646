using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Das Urteil des Regelwerks über die gewählte AfA-Methode eines Anlageguts.
/// </summary>
public sealed class AfaMethodenWahlBefund
{
    /// <summary>Kein Befund: weder Hinweis noch Sperre.</summary>
    public static readonly AfaMethodenWahlBefund Ohne = new();

    /// <summary>
    /// A translation key. Empty or whitespace means there is no finding, see HatBefund.
    /// </summary>
    public string Schluessel { get; init; } = string.Empty;

    /// <summary>
    /// Placeholder values for the key, in order. Werte has already dropped null entries, so the
    /// count can be smaller than the placeholders.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<object> Argumente { get; init; }
        = System.Array.Empty<object>();

    /// <summary>
    /// Gesetzt, wenn die gewählte Methode so nicht gebucht werden kann.
    /// </summary>
    public bool Sperrend { get; init; }

    /// <summary>
    /// A key made only of whitespace counts as no finding.
    /// </summary>
    public bool HatBefund => !string.IsNullOrWhiteSpace(Schluessel);
}

/// <summary>
/// Eine wählbare AfA-Methode mit der Regelwerksbegründung für ihre Verfügbarkeit.
/// </summary>
/// <remarks>
/// <see cref="Waehlbar"/> ist das Ergebnis der Rechenregel selbst
/// (<see cref="AnlagegutUmwandlung.Aus(Anlagegut,int,AfaRegelwerk)"/> bzw. der
/// Sammelposten-Regel), <b>nicht</b> eine Entscheidung der UI.
/// </remarks>
/// <param name="Methode">Das Verfahren, zu dem das Angebot gilt.</param>
/// <param name="Waehlbar">Ob die Probe-Umwandlung aufgeht.</param>
/// <param name="GrundSchluessel">
/// Der Sperrgrund als Übersetzungsschlüssel; leer, wenn die Methode wählbar ist.
/// </param>
/// <param name="SatzProzent">
/// Der Satz des Verfahrens (degressiver Höchstsatz bzw. Sonderabschreibung des
/// Elektrofahrzeugs), nur bei wählbarer Methode.
/// </param>
public sealed record AfaMethodenAngebot(
    AfaMethode Methode,
    bool Waehlbar,
    string GrundSchluessel,
    decimal? SatzProzent);

/// <summary>
/// Fabrik des <b>Methoden-Angebots</b> und des Methoden-Befunds.
/// </summary>
/// <remarks>
/// Destilliert die <b>Rechenregel</b> des Anlagelesewegs
/// (<see cref="AnlagegutUmwandlung.Aus(Anlagegut,int,AfaRegelwerk)"/>) und die
/// Sammelposten-Regel (<see cref="SammelpostenBauer"/>) in Angebote und
/// Befunde, die die UI nur anzeigt.
/// </remarks>
public static class AfaMethodenWahl
{
    /// <summary>
    /// Label keys of the methods, resolved by BeschriftungFuer.
    /// </summary>
    public const string BeschriftungLinear = "AccountingLedger.FixedAssets.Method.Linear";

    public const string BeschriftungGwg = "AccountingLedger.FixedAssets.Method.LowValue";

    public const string BeschriftungSammelposten = "AccountingLedger.FixedAssets.Method.Pool";

    public const string BeschriftungDegressiv = "AccountingLedger.FixedAssets.Method.Degressive";

    public const string BeschriftungElektrofahrzeug = "AccountingLedger.FixedAssets.Method.ElectricVehicle";

    /// <summary>Beschriftung für ein unbekanntes Verfahren.</summary>
    public const string BeschriftungUnbekannt = "AccountingLedger.FixedAssets.Method.Unknown";

    /// <summary>
    /// The Gesperrt keys are the GrundSchluessel values of Angebot. An empty string there means the
    /// method is selectable.
    /// </summary>
    public const string GesperrtGwgUeberDerGrenze = "AccountingLedger.FixedAssets.Method.Blocked.LowValueLimit";

    /// <summary>Der GWG-Grenzbetrag steht nicht im Regelwerk.</summary>
    public const string GesperrtGwgGrenzeNichtHinterlegt = "AccountingLedger.FixedAssets.Method.Blocked.LowValueLimitMissing";

    public const string GesperrtSammelpostenAusserhalbDesBandes = "AccountingLedger.FixedAssets.Method.Blocked.PoolRange";

    /// <summary>Die Sammelposten-Regel ist im Regelwerk nicht hinterlegt.</summary>
    public const string GesperrtSammelpostenRegelNichtHinterlegt = "AccountingLedger.FixedAssets.Method.Blocked.PoolRuleMissing";

    public const string GesperrtDegressivAusserhalbFenster = "AccountingLedger.FixedAssets.Method.Blocked.DegressiveWindow";

    public const string GesperrtElektrofahrzeugAusserhalbFenster = "AccountingLedger.FixedAssets.Method.Blocked.VehicleWindow";

    public const string GesperrtNichtImRegelwerk = "AccountingLedger.FixedAssets.Method.Blocked.NotInRules";

    /// <summary>
    /// Pruefe writes these hint keys as string literals, so a key renamed here must be renamed
    /// there as well.
    /// </summary>
    public const string HinweisGwgUeberDerGrenze = "AccountingLedger.FixedAssets.MethodHint.LowValueAboveLimit";

    public const string HinweisGwgGrenzeNichtHinterlegt = "AccountingLedger.FixedAssets.MethodHint.LowValueLimitMissing";

    public const string HinweisMethodeNichtRechenbar = "AccountingLedger.FixedAssets.MethodHint.MethodNotComputable";

    public const string HinweisKommtAlsGwgInBetracht = "AccountingLedger.FixedAssets.MethodHint.LowValuePossible";

    public const string HinweisSammelpostenAusserhalbDesBandes = "AccountingLedger.FixedAssets.MethodHint.PoolOutOfRange";

    public const string HinweisSammelpostenRegelNichtHinterlegt = "AccountingLedger.FixedAssets.MethodHint.PoolRuleMissing";

    public const string HinweisSammelpostenJahreswahlWidersprochen = "AccountingLedger.FixedAssets.MethodHint.PoolYearConflict";

    public const string HinweisSammelpostenBindetDasJahr = "AccountingLedger.FixedAssets.MethodHint.PoolBindsYear";

    public const string HinweisAbgangUnbrauchbar = "AccountingLedger.FixedAssets.MethodHint.DisposalUnusable";

    public const string HinweisDegressivSatzUnzulaessig = "AccountingLedger.FixedAssets.MethodHint.DegressiveRate";

    public const string HinweisDegressivAusserhalbFenster = "AccountingLedger.FixedAssets.MethodHint.DegressiveWindow";

    public const string HinweisElektrofahrzeugAusserhalbFenster = "AccountingLedger.FixedAssets.MethodHint.VehicleWindow";

    /// <summary>Der Beschriftungsschlüssel eines Verfahrens.</summary>
    public static string BeschriftungFuer(AfaMethode methode) => methode switch
    {
        AfaMethode.Linear => BeschriftungLinear,
        AfaMethode.GeringwertigesWirtschaftsgut => BeschriftungGwg,
        AfaMethode.Sammelposten => BeschriftungSammelposten,
        AfaMethode.Degressiv => BeschriftungDegressiv,
        AfaMethode.Elektrofahrzeug => BeschriftungElektrofahrzeug,
        _ => BeschriftungUnbekannt,
    };

    /// <summary>
    /// Das Angebot aller Verfahren für eine Anschaffung: je Verfahren eine
    /// Probe gegen die Rechenregel, mit Sperrgrund oder Satz.
    /// </summary>
    public static IReadOnlyList<AfaMethodenAngebot> Angebot(
        System.DateTime anschaffung,
        decimal bemessungsgrundlage,
        int nutzungsdauerMonate,
        AfaRegelwerk regelwerk)
    {
        // One offer per method, in the order of AlleVerfahren.
        var angebote = new List<AfaMethodenAngebot>(AlleVerfahren.Count);

        foreach (var methode in AlleVerfahren)
        {
            // This throwaway asset only asks the rules. It is fully business use, starts
            // depreciating on the acquisition date, and its net cost equals the basis.
            var probe = new Anlagegut
            {
                Bezeichnung = "Angebot",
                Anschaffungsdatum = anschaffung,
                AfaBeginn = anschaffung,
                AnschaffungskostenNetto = bemessungsgrundlage,
                Bemessungsgrundlage = bemessungsgrundlage,
                NutzungsdauerMonate = nutzungsdauerMonate,
                BetrieblicherAnteil = 100m,
                Methode = methode,
            };

            decimal? satz = null;
            if (methode == AfaMethode.Degressiv)
            {
                // The degressive probe carries the maximum rate, so the test covers the date
                // window rather than a rate the user typed.
                satz = AnlagegutUmwandlung.DegressiverHoechstsatz(anschaffung, nutzungsdauerMonate, regelwerk);
                probe.AfaSatz = satz;
            }

            // Pool membership is not decided by the conversion but by the pool rule, which has its
            // own reasons.
            string grund = methode == AfaMethode.Sammelposten
                ? SammelpostenGrund(probe, regelwerk)
                : UmwandlungsGrund(probe, regelwerk);

            if (methode == AfaMethode.Elektrofahrzeug && grund.Length == 0)
            {
                // The special rate is looked up only for a selectable vehicle method. It stays
                // null when there are no rules or no value for that date.
                satz = regelwerk?.WertZumStichtag("AFA-EFAHRZEUG-SONDERABSCHREIBUNG", anschaffung);
            }

            bool waehlbar = grund.Length == 0;
            // A blocked method never carries a rate, even if one was found.
            angebote.Add(new AfaMethodenAngebot(methode, waehlbar, grund, waehlbar ? satz : null));
        }

        return angebote;
    }

    /// <summary>
    /// Der Sperrgrund der Probe-Umwandlung; unbrauchbare Eingaben sperren das
    /// Verfahren nicht.
    /// </summary>
    private static string UmwandlungsGrund(Anlagegut probe, AfaRegelwerk regelwerk)
    {
        // The probe is converted with a fiscal year starting in January.
        switch (AnlagegutUmwandlung.Aus(probe, 1, regelwerk).Grund)
        {
            case AnlagegutUmwandlungsGrund.Umwandelbar:
            // These reasons concern the input, not the method, so they do not block the offer
            // while the user is still filling in the fields.
            case AnlagegutUmwandlungsGrund.NutzungsdauerUnbrauchbar:
            case AnlagegutUmwandlungsGrund.BemessungsgrundlageUnbrauchbar:
                return string.Empty;
            // With no positive useful life, a rate rejection stems from the input, so it does not
            // block either.
            case AnlagegutUmwandlungsGrund.DegressivSatzUnzulaessig when probe.NutzungsdauerMonate <= 0:
                return string.Empty;
            case AnlagegutUmwandlungsGrund.GwgUeberDerGrenze:
                return GesperrtGwgUeberDerGrenze;
            case AnlagegutUmwandlungsGrund.GwgGrenzeNichtHinterlegt:
                return GesperrtGwgGrenzeNichtHinterlegt;
            case AnlagegutUmwandlungsGrund.DegressivAusserhalbFenster:
                return GesperrtDegressivAusserhalbFenster;
            case AnlagegutUmwandlungsGrund.ElektrofahrzeugAusserhalbFenster:
                return GesperrtElektrofahrzeugAusserhalbFenster;
            // Every other reason, such as MethodeNichtRechenbar or AbgangUnbrauchbar, shows up as
            // not in the rules.
            default:
                return GesperrtNichtImRegelwerk;
        }
    }

    /// <summary>Der Sperrgrund der Sammelposten-Regel für die Probe.</summary>
    private static string SammelpostenGrund(Anlagegut probe, AfaRegelwerk regelwerk)
    {
        // A basis of zero or less gives no pool reason, in line with unusable inputs elsewhere.
        if (probe.Bemessungsgrundlage <= 0m)
        {
            return string.Empty;
        }

        var lage = SammelpostenBauer.Baue(new[] { probe }, regelwerk, 1);
        // Out of band is checked before a missing rule, and the first match wins.
        if (Traegt(lage, SammelpostenBefundArt.AusserhalbDesBandes))
        {
            return GesperrtSammelpostenAusserhalbDesBandes;
        }

        if (Traegt(lage, SammelpostenBefundArt.RegelNichtHinterlegt))
        {
            return GesperrtSammelpostenRegelNichtHinterlegt;
        }

        return string.Empty;
    }

    public static AfaMethodenWahlBefund Pruefe(
        Anlagegut entwurf,
        System.Collections.Generic.IEnumerable<Anlagegut> register,
        AfaRegelwerk regelwerk,
        int wirtschaftsjahrBeginnMonat = 1)
    {
        if (entwurf is null)
        {
            return AfaMethodenWahlBefund.Ohne;
        }

        // The same month clamp as the event factory: a value outside 1..12 means January.
        int beginnMonat = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;

        // A blocking conversion reason returns at once, before any pool or low-value check.
        // Umwandelbar and the other reasons not listed fall through.
        AnlagegutUmwandlungsGrund grund = AnlagegutUmwandlung.Aus(entwurf, beginnMonat, regelwerk).Grund;
        switch (grund)
        {
            case AnlagegutUmwandlungsGrund.GwgUeberDerGrenze:
                // The limit from the rules is the only argument. It is dropped when there are no
                // rules or no value for the AfA start.
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.LowValueAboveLimit",
                    Argumente = Werte(regelwerk?.WertZumStichtag("AFA-GWG-GRENZE", entwurf.AfaBeginn)),
                    Sperrend = true,
                };
            case AnlagegutUmwandlungsGrund.GwgGrenzeNichtHinterlegt:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.LowValueLimitMissing",
                    Sperrend = true,
                };
            case AnlagegutUmwandlungsGrund.MethodeNichtRechenbar:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.MethodNotComputable",
                    Sperrend = true,
                };
            case AnlagegutUmwandlungsGrund.AbgangUnbrauchbar:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.DisposalUnusable",
                    Sperrend = true,
                };
            case AnlagegutUmwandlungsGrund.DegressivSatzUnzulaessig:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.DegressiveRate",
                    Argumente = Werte(AnlagegutUmwandlung.DegressiverHoechstsatz(
                        entwurf.Anschaffungsdatum, entwurf.NutzungsdauerMonate, regelwerk)),
                    Sperrend = true,
                };
            case AnlagegutUmwandlungsGrund.DegressivAusserhalbFenster:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.DegressiveWindow",
                    Sperrend = true,
                };
            case AnlagegutUmwandlungsGrund.ElektrofahrzeugAusserhalbFenster:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.VehicleWindow",
                    Sperrend = true,
                };
        }

        // Ein Sammelposten-Entwurf wird zuerst für sich allein gegen die
        // Sammelposten-Regel geprüft.
        if (entwurf.Methode == AfaMethode.Sammelposten)
        {
            // The draft is tested alone first, so a band violation is reported before any conflict
            // with other assets.
            var eigeneLage = SammelpostenBauer.Baue(new[] { entwurf }, regelwerk, beginnMonat);
            if (Traegt(eigeneLage, SammelpostenBefundArt.AusserhalbDesBandes))
            {
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.PoolOutOfRange",
                    Argumente = Werte(regelwerk?.WertZumStichtag("AFA-SAMMELPOSTEN-UNTERGRENZE", entwurf.AfaBeginn),
                        regelwerk?.WertZumStichtag("AFA-SAMMELPOSTEN-OBERGRENZE", entwurf.AfaBeginn)),
                    Sperrend = true,
                };
            }

            if (Traegt(eigeneLage, SammelpostenBefundArt.RegelNichtHinterlegt))
            {
                // A missing pool rule is only a hint here: Sperrend stays false and the check goes
                // on no further.
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.PoolRuleMissing",
                };
            }
        }

        // A null register counts as empty. Null rows and the draft's own row are removed so the
        // draft is not counted twice.
        var fremdeGueter = (register ?? Enumerable.Empty<Anlagegut>())
            .Where(g => g is not null && !IstDerEntwurfSelbst(g, entwurf))
            .ToList();
        // The year under test is the fiscal year of the draft's AfA start.
        int wirtschaftsjahr = EuerPeriode.AusStichtag(entwurf.AfaBeginn, beginnMonat).Wirtschaftsjahr;

        // Die Lage des Registers <em>ohne</em> und die <em>mit</em> dem Entwurf:
        // erst die Differenz zeigt, ob der Entwurf selbst den
        // Jahrgangswiderspruch setzt oder einen fremden sichtbar macht.
        var ohneEntwurf = SammelpostenBauer.Baue(fremdeGueter, regelwerk, beginnMonat);
        // The draft is appended last to the other assets.
        var mitEntwurf = SammelpostenBauer.Baue(fremdeGueter.Concat(new[] { entwurf }), regelwerk, beginnMonat);

        var widerspruchVorher = Widerspruch(ohneEntwurf, wirtschaftsjahr);
        var widerspruchMitEntwurf = Widerspruch(mitEntwurf, wirtschaftsjahr);
        // Blocks only when the draft creates the conflict or enlarges it. For example, 2 assets in
        // conflict without the draft and 3 with it gives a block. Equal counts mean the conflict
        // already existed, so the draft is not blamed.
        if (widerspruchMitEntwurf is not null
            && (widerspruchVorher is null
                || widerspruchMitEntwurf.AnzahlGueter > widerspruchVorher.AnzahlGueter))
        {
            // Der Entwurf selbst trägt den Widerspruch.
            return new AfaMethodenWahlBefund
            {
                Schluessel = "AccountingLedger.FixedAssets.MethodHint.PoolYearConflict",
                Argumente = Werte(wirtschaftsjahr, widerspruchMitEntwurf.AnzahlGueter),
                Sperrend = true,
            };
        }

        // Ein Sammelposten-Entwurf bindet das Jahr; das Hinweisband nennt es.
        if (entwurf.Methode == AfaMethode.Sammelposten)
        {
            // Informs only: the finding carries no Sperrend and names the year and the asset count
            // with the draft included.
            var jahrgang = mitEntwurf.Jahrgaenge.FirstOrDefault(j => j.Wirtschaftsjahr == wirtschaftsjahr);
            if (jahrgang is not null)
            {
                return new AfaMethodenWahlBefund
                {
                    Schluessel = "AccountingLedger.FixedAssets.MethodHint.PoolBindsYear",
                    Argumente = Werte(wirtschaftsjahr, jahrgang.AnzahlGueter),
                };
            }
        }

        // Zuletzt: kommt der Entwurf als GWG (§ 6 Abs. 2 EStG) in Betracht?
        var paare = GwgPruefer.Pruefe(new[] { entwurf }, regelwerk);
        // With one draft, only the first finding matters.
        GwgBefund? gwg = paare.FirstOrDefault();
        // The low-value possibility is only a hint and never blocks.
        if (gwg is not null && gwg.Art == GwgBefundArt.KommtAlsGwgInBetracht)
        {
            return new AfaMethodenWahlBefund
            {
                Schluessel = "AccountingLedger.FixedAssets.MethodHint.LowValuePossible",
                Argumente = Werte(gwg.Grenze),
            };
        }

        // The shared empty instance. Callers must not rely on getting a new object.
        return AfaMethodenWahlBefund.Ohne;
    }

    /// <summary>
    /// Ob die Register-Zeile der Entwurf selbst ist — dieselbe Instanz oder
    /// dieselbe gespeicherte Id —, damit der Jahrgang des eigenen Entwurfs
    /// nicht als fremder Widerspruch erscheint.
    /// </summary>
    private static bool IstDerEntwurfSelbst(Anlagegut zeile, Anlagegut entwurf)
    {
        // Only a saved draft (Id greater than 0) matches by Id. An unsaved draft matches only
        // itself, so other rows with Id 0 stay counted as foreign.
        return ReferenceEquals(zeile, entwurf)
            || (entwurf.Id > 0 && zeile.Id == entwurf.Id);
    }

    /// <summary>Ob die Lage einen Befund der gegebenen Art trägt.</summary>
    private static bool Traegt(SammelpostenLage lage, SammelpostenBefundArt art)
        => lage.Befunde.Any(b => b is not null && b.Art == art);

    /// <summary>Der Jahreswahl-Widerspruch der Lage im gegebenen Wirtschaftsjahr.</summary>
    private static SammelpostenBefund? Widerspruch(SammelpostenLage lage, int wirtschaftsjahr)
        => lage.Befunde.FirstOrDefault(b => b is not null
            && b.Art == SammelpostenBefundArt.JahreswahlWidersprochen
            && b.Wirtschaftsjahr == wirtschaftsjahr);

    /// <summary>Die gesetzten Argumente eines Befunds, ohne leere Werte.</summary>
    private static IReadOnlyList<object> Werte(params object?[] werte)
        => werte.Where(w => w is not null).Select(w => w!).ToList();

    /// <summary>Die in der Desktop-App wählbaren Verfahren.</summary>
    public static IReadOnlyList<AfaMethode> Waehlbar { get; } = new[]
    {
        AfaMethode.Linear,
        AfaMethode.GeringwertigesWirtschaftsgut,
        AfaMethode.Sammelposten,
    };

    /// <summary>
    /// Die geführten Verfahren, die die Desktop-App <b>noch nicht</b> anbietet.
    /// </summary>
    public static IReadOnlyList<AfaMethode> NochNichtInDerDesktopApp { get; } = new[]
    {
        AfaMethode.Degressiv,
        AfaMethode.Elektrofahrzeug,
    };

    /// <summary>Alle Verfahren, die der Anlageleseweg führt.</summary>
    public static IReadOnlyList<AfaMethode> AlleVerfahren { get; } = new[]
    {
        AfaMethode.Linear,
        AfaMethode.Degressiv,
        AfaMethode.GeringwertigesWirtschaftsgut,
        AfaMethode.Sammelposten,
        AfaMethode.Elektrofahrzeug,
    };
}
