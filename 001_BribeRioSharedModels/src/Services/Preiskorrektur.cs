using System;
using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Die eingegebenen Werte der Preis-Korrektur.
/// </summary>
public sealed class PreiskorrekturEingabe
{
    /// <summary>
    /// Die zu korrigierende Menge des Quellartikels.
    /// </summary>
    public decimal BetroffeneMenge { get; set; } = 1m;

    /// <summary>
    /// Ursprünglicher Einzelpreis (netto) aus der Position.
    /// </summary>
    public decimal UrspruenglicherEinzelpreisNetto { get; set; }

    /// <summary>
    /// Ursprünglicher Einzelpreis (brutto) aus der Position.
    /// </summary>
    public decimal UrspruenglicherEinzelpreisBrutto { get; set; }

    /// <summary>
    /// Neuer Einzelpreis netto, wenn der Anwender ihn angegeben hat, sonst <c>null</c>.
    /// </summary>
    public decimal? NeuerEinzelpreisNetto { get; set; }

    /// <summary>
    /// Neuer Einzelpreis brutto, wenn der Anwender ihn im Bruttomodus angegeben hat.
    /// </summary>
    public decimal? NeuerEinzelpreisBrutto { get; set; }

    /// <summary>
    /// Bei direkter Betragseingabe der vom Nutzer eingegebene Nettobetrag.
    /// Wird als Gutschriftsbetrag (negativ) aufgefasst, wenn kein neuer
    /// Preis angegeben wurde.
    /// </summary>
    public decimal? DirekterKorrekturbetragNetto { get; set; }

    /// <summary>
    /// USt-Satz als Prozentwert (z. B. <c>19</c> für 19 %).
    /// </summary>
    public decimal? UmsatzsteuerProzent { get; set; }

    /// <summary>
    /// Wahr, wenn der Anwender im Bruttomodus rechnet.
    /// </summary>
    public bool BruttoPreismodus { get; set; }
}

/// <summary>
/// Ergebnis der Preis-Korrektur für eine Korrekturvorschau.
/// </summary>
public sealed class Preiskorrekturposition
{
    /// <summary>
    /// Betroffene Menge des Quellartikels. Eine Preisänderung nimmt nichts in Anspruch.
    /// </summary>
    public decimal Menge { get; set; }

    /// <summary>
    /// Der ursprüngliche Einzelpreis (netto), gerundet.
    /// </summary>
    public decimal UrspruenglicherEinzelpreisNetto { get; set; }

    /// <summary>
    /// Neuer Einzelpreis (netto), soweit festgelegt.
    /// </summary>
    public decimal? NeuerEinzelpreisNetto { get; set; }

    /// <summary>
    /// Der ursprüngliche Einzelpreis (brutto), gerundet.
    /// </summary>
    public decimal UrspruenglicherEinzelpreisBrutto { get; set; }

    /// <summary>
    /// Neuer Einzelpreis (brutto), soweit festgelegt.
    /// </summary>
    public decimal? NeuerEinzelpreisBrutto { get; set; }

    /// <summary>
    /// Wahr, wenn im Bruttomodus gerechnet wurde.
    /// Der Belegtext verwendet dann die Bruttopreise.
    /// </summary>
    public bool BruttoModus { get; set; }

    /// <summary>
    /// Preisdelta je Einheit (netto): neuer minus ursprünglicher Preis bzw.
    /// bei direkter Betragseingabe der negative Korrekturbetrag.
    /// </summary>
    public decimal EinzelpreisDeltaNetto { get; set; }

    /// <summary>
    /// Preisdelta je Einheit (brutto): neuer minus ursprünglicher Preis bzw.
    /// aus dem Netto-Delta hergeleitet.
    /// </summary>
    public decimal EinzelpreisDeltaBrutto { get; set; }

    /// <summary>
    /// 0 — eine Preisänderung nimmt keine Menge in Anspruch.
    /// </summary>
    public decimal Mengenverbrauch => 0m;

    /// <summary>
    /// Preisbasis der Korrekturposition: Netto-Delta je Einheit.
    /// </summary>
    public KorrekturPreisBasis PreisBasis => KorrekturPreisBasis.FinalerNettoDeltaJeEinheit;

    /// <summary>
    /// Eine Preiskorrektur erzeugt keine Lagerbewegung.
    /// </summary>
    public bool ErzeugtLagerwirkung => false;

    /// <summary>
    /// Positiver oder negativer NETTO-Zeilenbetrag.
    /// </summary>
    public decimal SummeNetto { get; set; }

    /// <summary>
    /// Positiver oder negativer UST-Anteil.
    /// </summary>
    public decimal SummeUst { get; set; }

    /// <summary>
    /// Positiver oder negativer BRUTTO-Zeilenbetrag — für eine Gutschrift negativ.
    /// </summary>
    public decimal SummeBrutto { get; set; }

    /// <summary>
    /// Wirksam, wenn die Netto- oder die Bruttosumme ungleich null ist.
    /// </summary>
    public bool IstWirksam => SummeNetto != 0m || SummeBrutto != 0m;

    /// <summary>
    /// Erzeugt einen kurzen Belegtext für Korrekturpositionen.
    /// </summary>
    public string Beschreibung()
    {
        return Beschreibung((Func<string, string>?)null);
    }

    public string Beschreibung(Func<string, string>? belegtext)
    {
        // The mode decides which price side the text shows, so the text matches the prices the
        // user entered.
        var seite = KorrekturBelegtexte.Preisseite(belegtext, BruttoModus);
        var alt = BruttoModus ? UrspruenglicherEinzelpreisBrutto : UrspruenglicherEinzelpreisNetto;
        var neu = BruttoModus ? NeuerEinzelpreisBrutto : NeuerEinzelpreisNetto;
        var deltaEinzelpreis = BruttoModus ? EinzelpreisDeltaBrutto : EinzelpreisDeltaNetto;
        var altText = KorrekturBelegtexte.Preis(alt);
        var deltaText = KorrekturBelegtexte.Preis(deltaEinzelpreis);

        // With no new price, e.g. when an amount was entered directly, the text shows only the
        // delta and the old price.
        if (neu == null)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                KorrekturBelegtexte.Vorlage(belegtext, "Correction.Belegtext.PreiskorrekturOhneNeuenPreis"),
                deltaText, altText, seite);
        }

        var neuText = KorrekturBelegtexte.Preis(neu.Value);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            KorrekturBelegtexte.Vorlage(belegtext, "Correction.Belegtext.PreiskorrekturMitNeuemPreis"),
            altText, neuText, deltaText, seite);
    }
}

/// <summary>
/// Rechenkern für die Preis-Korrektur: hält den Rechnungspreis einer Vorschau-Zeile
/// im Brutto- BZW. Nettomodus konsistent und berechnet den Delta-Preis und die
/// resultierenden Belegsummen.
/// </summary>
public static class Preiskorrektur
{
    /// <summary>
    /// Toleranz für Preisvergleiche.
    /// </summary>
    public const decimal Toleranz = 0.005m;

    /// <summary>
    /// Berechnet die Korrekturzeile zu einem Vorschlag.
    /// Im Bruttomodus wird der Nettopreis aus dem Bruttopreis hergeleitet, sodass Delta,
    /// Menge, Belegbetrag und Beschreibung denselben Preiswert verwenden.
    /// </summary>
    public static Preiskorrekturposition Berechne(PreiskorrekturEingabe eingabe)
    {
        if (eingabe == null) throw new ArgumentNullException(nameof(eingabe));

        // A missing rate counts as 0 %, so net and gross are the same.
        var satz = eingabe.UmsatzsteuerProzent ?? 0m;
        // A quantity of zero or below is replaced by 1, e.g. -3 becomes 1.
        var menge = eingabe.BetroffeneMenge <= 0 ? 1m : eingabe.BetroffeneMenge;
        var bruttoModus = eingabe.BruttoPreismodus;

        // In gross mode the original net price is derived from the gross one, and any net value
        // passed in is ignored. In net mode the opposite applies.
        decimal ursprNetto = bruttoModus
            ? ZuNetto(eingabe.UrspruenglicherEinzelpreisBrutto, satz)
            : eingabe.UrspruenglicherEinzelpreisNetto;

        decimal ursprBrutto = bruttoModus
            ? eingabe.UrspruenglicherEinzelpreisBrutto
            : ZuBrutto(eingabe.UrspruenglicherEinzelpreisNetto, satz);

        decimal? neuNettoVorschlag = ErmittleNeuenNettopreis(eingabe, satz);

        // In gross mode the new gross price is kept as entered, not recalculated from the derived
        // net price.
        decimal? neuBruttoVorschlag = bruttoModus
            ? eingabe.NeuerEinzelpreisBrutto
            : neuNettoVorschlag == null ? null : ZuBrutto(neuNettoVorschlag.Value, satz);

        decimal deltaNetto;
        decimal deltaBrutto;
        // In gross mode the delta is computed on the gross side and the net delta is taken from
        // the rounded gross delta. For example, 119.00 to 107.10 at 19 % gives -11.90 gross and
        // -10.00 net.
        if (bruttoModus && neuBruttoVorschlag != null)
        {
            deltaBrutto = Preisgenauigkeit.RundePreis(neuBruttoVorschlag.Value - ursprBrutto);
            deltaNetto = Preisgenauigkeit.RundePreis(ZuNetto(deltaBrutto, satz));
        }
        else
        {
            // This covers net mode and also gross mode without a new price. In the latter case a
            // directly entered amount is used as the net delta.
            deltaNetto = Preisgenauigkeit.RundePreis(ErmittleDelta(eingabe, ursprNetto, neuNettoVorschlag));
            deltaBrutto = Preisgenauigkeit.RundePreis(ZuBrutto(deltaNetto, satz));
        }

        // The stored prices are rounded here, but the deltas above were computed from unrounded
        // prices.
        var ergebnis = new Preiskorrekturposition
        {
            Menge = menge,
            BruttoModus = bruttoModus,
            UrspruenglicherEinzelpreisNetto = Preisgenauigkeit.RundePreis(ursprNetto),
            UrspruenglicherEinzelpreisBrutto = Preisgenauigkeit.RundePreis(ursprBrutto),
            NeuerEinzelpreisNetto = neuNettoVorschlag == null ? null : Preisgenauigkeit.RundePreis(neuNettoVorschlag.Value),
            NeuerEinzelpreisBrutto = neuBruttoVorschlag == null ? null : Preisgenauigkeit.RundePreis(neuBruttoVorschlag.Value),
            EinzelpreisDeltaNetto = deltaNetto,
            EinzelpreisDeltaBrutto = deltaBrutto,
        };

        // Summen aus Delta und Menge via Belegbetragslogik.
        var zeilenBetrag = BelegZeilenRechner.Berechne(menge, deltaNetto, deltaBrutto, 0m, satz, !bruttoModus);
        // The totals come from the shared line calculation, fed with the per-unit deltas and the
        // quantity, so they follow the same rules as ordinary document lines.
        ergebnis.SummeNetto = zeilenBetrag.Netto;
        ergebnis.SummeBrutto = zeilenBetrag.Brutto;
        ergebnis.SummeUst = zeilenBetrag.Ust;

        return ergebnis;
    }

    private static decimal? ErmittleNeuenNettopreis(PreiskorrekturEingabe e, decimal satz)
    {
        if (e.BruttoPreismodus)
        {
            return e.NeuerEinzelpreisBrutto == null
                ? null
                : ZuNetto(e.NeuerEinzelpreisBrutto.Value, satz);
        }
        return e.NeuerEinzelpreisNetto;
    }

    /// <summary>
    /// Ermittelt den vorzeichenbehafteten Nettopreis-Delta je Einheit. Ein direkt
    /// eingegebener Betrag gilt immer als Gutschrift und wird negativ verwendet.
    /// </summary>
    private static decimal ErmittleDelta(PreiskorrekturEingabe e, decimal altNetto, decimal? neuNetto)
    {
        // A new price takes precedence, and a directly entered amount is then ignored. Equal
        // prices give a delta of 0.
        if (neuNetto != null) return neuNetto.Value - altNetto;
        // With neither a new price nor an amount, the delta is 0.
        if (e.DirekterKorrekturbetragNetto == null) return 0m;
        // The sign of the entered amount is ignored: 10 and -10 both give -10.
        return -Math.Abs(e.DirekterKorrekturbetragNetto.Value);
    }

    /// <summary>
    /// For example, 100 at 19 gives 119. The result is unrounded, and callers round it.
    /// </summary>
    private static decimal ZuBrutto(decimal netto, decimal satzProzent) =>
        netto * (1m + satzProzent / 100m);

    /// <summary>
    /// At 0 % the gross price is returned unchanged. Otherwise 119 at 19 gives 100, unrounded.
    /// </summary>
    private static decimal ZuNetto(decimal brutto, decimal satzProzent) =>
        satzProzent == 0m ? brutto : brutto / (1m + satzProzent / 100m);
}
