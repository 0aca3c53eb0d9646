using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Ein Hinweis zur Abschreibungsmethode eines zu erfassenden Anlageguts.
/// </summary>
/// <remarks>
/// Die Meldung trägt den Schlüssel der Nachricht und ihre Argumente; das Rendering liegt
/// beim Aufrufer.
/// </remarks>
public sealed class AfaMethodenWahlBefund
{
    /// <summary>Die Wahl ist so nicht zu treffen — das Speichern wird gesperrt.</summary>
    public bool Sperrend { get; init; }

    /// <summary>Der Meldungsschlüssel der Nachricht.</summary>
    public string Schluessel { get; init; } = string.Empty;

    /// <summary>
    /// Die Argumente der Meldung, ohne leere Werte.
    /// </summary>
    public IReadOnlyList<object> Argumente { get; init; } = Array.Empty<object>();

    /// <summary>
    /// A finding exists only when a message key is set; Ohne has an empty key.
    /// </summary>
    public bool HatBefund => !string.IsNullOrWhiteSpace(Schluessel);

    /// <summary>
    /// Shared empty instance; it is immutable because all members are init-only.
    /// </summary>
    public static readonly AfaMethodenWahlBefund Ohne = new();
}

/// <summary>
/// Die Methodenwahl eines zu erfassenden Anlageguts — linear, GWG oder Sammelposten.
/// </summary>
public static class AfaMethodenWahl
{
    /// <summary>Die Beschriftungsschlüssel der wählbaren Methoden.</summary>
    public const string BeschriftungLinear = "AccountingLedger.FixedAssets.Method.Linear";
    public const string BeschriftungGwg = "AccountingLedger.FixedAssets.Method.LowValue";
    public const string BeschriftungSammelposten = "AccountingLedger.FixedAssets.Method.Pool";

    public const string HinweisGwgUeberDerGrenze = "AccountingLedger.FixedAssets.MethodHint.LowValueAboveLimit";
    public const string HinweisGwgGrenzeNichtHinterlegt = "AccountingLedger.FixedAssets.MethodHint.LowValueLimitMissing";
    public const string HinweisMethodeNichtRechenbar = "AccountingLedger.FixedAssets.MethodHint.MethodNotComputable";
    public const string HinweisKommtAlsGwgInBetracht = "AccountingLedger.FixedAssets.MethodHint.LowValuePossible";
    public const string HinweisSammelpostenAusserhalbDesBandes = "AccountingLedger.FixedAssets.MethodHint.PoolOutOfRange";
    public const string HinweisSammelpostenRegelNichtHinterlegt = "AccountingLedger.FixedAssets.MethodHint.PoolRuleMissing";
    public const string HinweisSammelpostenJahreswahlWidersprochen = "AccountingLedger.FixedAssets.MethodHint.PoolYearConflict";
    public const string HinweisSammelpostenBindetDasJahr = "AccountingLedger.FixedAssets.MethodHint.PoolBindsYear";
    public const string HinweisAbgangUnbrauchbar = "AccountingLedger.FixedAssets.MethodHint.DisposalUnusable";

    /// <summary>
    /// Die Beschriftung zu einer Methode — damit beschriftet die Maske ihre Werte selbst,
    /// statt die rohen Namen der Aufzählung durchzureichen.
    /// </summary>
    public static string BeschriftungFuer(AfaMethode methode)
    {
        // Unknown enum values fall back to the linear label.
        return methode switch
        {
            AfaMethode.GeringwertigesWirtschaftsgut => BeschriftungGwg,
            AfaMethode.Sammelposten => BeschriftungSammelposten,
            _ => BeschriftungLinear,
        };
    }

    /// <summary>
    /// Prüft die gewünschte Methode des zu erfassenden Anlageguts gegen die erfassten
    /// Anlagegüter.
    /// </summary>
    /// <param name="entwurf">
    /// Das zu erfassende Anlagegut. Liegt es bereits im Verzeichnis vor (Bearbeitung), darf
    /// es nicht sich selbst als Wettbewerber oder als vorhandenes Sammelposten-Mitglied
    /// entgegenhalten.
    /// </param>
    public static AfaMethodenWahlBefund Pruefe(
        Anlagegut? entwurf,
        IEnumerable<Anlagegut> register,
        AfaRegelwerk? regelwerk,
        int wirtschaftsjahrBeginnMonat = 1)
    {
        if (entwurf is null)
        {
            return AfaMethodenWahlBefund.Ohne;
        }

        var wjBeginnMonat = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        // Blocking conversion findings are checked before any pool or register logic, so they take
        // precedence over every later hint.
        var umwandlung = AnlagegutUmwandlung.Aus(entwurf, wjBeginnMonat, regelwerk);

        switch (umwandlung.Grund)
        {
            case AnlagegutUmwandlungsGrund.GwgUeberDerGrenze:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = HinweisGwgUeberDerGrenze,
                    Argumente = Werte(regelwerk?.WertZumStichtag(
                        "AFA-GWG-GRENZE",
                        entwurf.AfaBeginn)),
                    Sperrend = true,
                };
            case AnlagegutUmwandlungsGrund.GwgGrenzeNichtHinterlegt:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = HinweisGwgGrenzeNichtHinterlegt,
                    Sperrend = true,
                };
            case AnlagegutUmwandlungsGrund.MethodeNichtRechenbar:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = HinweisMethodeNichtRechenbar,
                    Sperrend = true,
                };
            case AnlagegutUmwandlungsGrund.AbgangUnbrauchbar:
                return new AfaMethodenWahlBefund
                {
                    Schluessel = HinweisAbgangUnbrauchbar,
                    Sperrend = true,
                };
        }

        // --- Sammelposten --------------------------------------------------
        if (entwurf.Methode == AfaMethode.Sammelposten)
        {
            // The draft is built alone first, so range and rule problems are reported regardless
            // of the rest of the register.
            var eigenerSammelposten = SammelpostenBauer.Baue(
                new[] { entwurf }, regelwerk, wjBeginnMonat);
            if (Traegt(eigenerSammelposten, SammelpostenBefundArt.AusserhalbDesBandes))
            {
                return new AfaMethodenWahlBefund
                {
                    Schluessel = HinweisSammelpostenAusserhalbDesBandes,
                    Argumente = Werte(
                        regelwerk?.WertZumStichtag(
                            "AFA-SAMMELPOSTEN-UNTERGRENZE", entwurf.AfaBeginn),
                        regelwerk?.WertZumStichtag(
                            "AFA-SAMMELPOSTEN-OBERGRENZE", entwurf.AfaBeginn)),
                    Sperrend = true,
                };
            }

            // A missing pool rule gives a non-blocking hint and returns early, skipping the year
            // conflict check.
            if (Traegt(eigenerSammelposten, SammelpostenBefundArt.RegelNichtHinterlegt))
            {
                return new AfaMethodenWahlBefund
                {
                    Schluessel = HinweisSammelpostenRegelNichtHinterlegt,
                };
            }
        }

        // The draft is excluded so that editing an existing asset does not count it twice. ToList
        // keeps the filter from running again for both builds.
        var ohneEntwurf = register ?? Enumerable.Empty<Anlagegut>();
        ohneEntwurf = ohneEntwurf
            .Where(g => g is not null)
            .Where(g => !IstDerEntwurfSelbst(g, entwurf))
            .Select(g => g)
            .ToList();

        // The fiscal year of the draft's depreciation start; only conflicts and pool years for
        // this year are considered.
        var wirtschaftsjahr = EuerPeriode.AusStichtag(entwurf.AfaBeginn, wjBeginnMonat).Wirtschaftsjahr;

        var ohne = SammelpostenBauer.Baue(ohneEntwurf, regelwerk, wjBeginnMonat);
        var mit = SammelpostenBauer.Baue(ohneEntwurf.Concat(new[] { entwurf }), regelwerk, wjBeginnMonat);

        // Building with and without the draft isolates the effect of this choice: only a larger
        // conflict count blocks.
        var voherWiderspruch = Widerspruch(ohne, wirtschaftsjahr);
        var nachherWiderspruch = Widerspruch(mit, wirtschaftsjahr);
        // Nur der *Anstieg* des Widerspruchs ist der Hinweis — ein Bestand, der auch ohne
        // das Gut nicht aufginge, wäre nicht von der Wahl verursacht.
        if (nachherWiderspruch is not null
            && (voherWiderspruch is null || nachherWiderspruch.AnzahlGueter > voherWiderspruch.AnzahlGueter))
        {
            return new AfaMethodenWahlBefund
            {
                Schluessel = HinweisSammelpostenJahreswahlWidersprochen,
                Argumente = Werte(wirtschaftsjahr, nachherWiderspruch.AnzahlGueter),
                Sperrend = true,
            };
        }

        // Die Bindung trägt nur der Gang *zum Sammelposten*.
        if (entwurf.Methode == AfaMethode.Sammelposten)
        {
            // Non-blocking notice that joining the pool binds the whole fiscal year to that
            // choice.
            var jahr = mit.Jahrgaenge.FirstOrDefault(j => j.Wirtschaftsjahr == wirtschaftsjahr);
            if (jahr is not null)
            {
                return new AfaMethodenWahlBefund
                {
                    Schluessel = HinweisSammelpostenBindetDasJahr,
                    Argumente = Werte(wirtschaftsjahr, jahr.AnzahlGueter),
                };
            }
        }

        // Sonst ein Hinweis, wenn das Gut als GWG in Betracht kommt.
        var gwg = GwgPruefer.Pruefe(new[] { entwurf }, regelwerk).FirstOrDefault();
        if (gwg is not null && gwg.Art == GwgBefundArt.KommtAlsGwgInBetracht)
        {
            return new AfaMethodenWahlBefund
            {
                Schluessel = HinweisKommtAlsGwgInBetracht,
                Argumente = Werte(gwg.Grenze),
            };
        }

        return AfaMethodenWahlBefund.Ohne;
    }

    private static bool IstDerEntwurfSelbst(Anlagegut zeile, Anlagegut entwurf)
    {
        // The id match is used only for saved assets (Id > 0); new drafts compare by reference, so
        // two unsaved drafts never match each other.
        return ReferenceEquals(zeile, entwurf)
               || (entwurf.Id > 0 && zeile.Id == entwurf.Id);
    }

    private static bool Traegt(SammelpostenLage lage, SammelpostenBefundArt art)
    {
        return lage.Befunde.Any(b => b is not null && b.Art == art);
    }

    private static SammelpostenBefund? Widerspruch(SammelpostenLage lage, int wirtschaftsjahr)
    {
        return lage.Befunde.FirstOrDefault(
            b => b is not null
                 && b.Art == SammelpostenBefundArt.JahreswahlWidersprochen
                 && b.Wirtschaftsjahr == wirtschaftsjahr);
    }

    private static IReadOnlyList<object> Werte(params object?[] werte)
    {
        // Null arguments are dropped, so argument positions shift when an earlier value is
        // missing.
        return werte.Where(w => w is not null).Select(w => w!).ToList();
    }

    /// <summary>Die im Kopf wählbaren Methoden — die Reihenfolge der Aufzählung.</summary>
    public static IReadOnlyList<AfaMethode> Waehlbar { get; } =
        new[] { AfaMethode.Linear, AfaMethode.GeringwertigesWirtschaftsgut, AfaMethode.Sammelposten };
}
