using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Beleg-Steuerkorrektur (Berechnung, nachträgliche Änderung der Steuerbehandlung).
///
/// Berechnet aus einem Snapshot der Belegpositionen die Zeilen-Rechenbasen gemäß
/// Preisvereinbarung + Steuerbehandlung, summiert sie über <see cref="BelegZeilenRechner"/>,
/// klassifiziert den Korrektur-Modus und liefert pro Steuersatz eine bereinigte
/// Netto/USt-Aufschlüsselung fürs UI. PURE, DB-frei, ohne Persistenz.
/// </summary>
public static class SteuerkorrekturRechner
{
    public static SteuerkorrekturErgebnis Berechne(
        IReadOnlyList<DokumentPositionSnapshot> positionen,
        Steuerbehandlung neuBehandlung,
        Preisvereinbarung preisvereinbarung)
    {
        // A null list counts as empty and null entries are skipped; with no positions the result
        // has no lines, zero deltas, no buckets and the direction Neutral.
        var quelle = (positionen ?? Array.Empty<DokumentPositionSnapshot>())
            .Where(p => p != null)
            .ToList();

        // A null treatment means rate 0 with no category, so the category is later resolved from
        // the rate.
        decimal steuersatz = neuBehandlung?.Steuersatz ?? 0m;
        var zeilen = new List<SteuerkorrekturZeile>();

        foreach (var p in quelle)
        {
            var nettoBasis = p.EinzelpreisNetto;
            var ustSatz = p.UmsatzsteuerProzent;
            var rabatt = p.RabattProzent;
            // Fixed gross price keeps the gross price and recalculates the net price. Every other
            // agreement keeps the net price.
            var festBrutto = preisvereinbarung == Preisvereinbarung.FesterBrutto;

            // Brutto ohne Rabatt – Basis für die Neu-Zeile bei Festbrutto.
            var bruttoOhne = p.EinzelpreisBrutto > 0
                ? p.EinzelpreisBrutto
                : nettoBasis * (1 + ustSatz / 100m);

            // ALT-Zeile: Original-Position mit negativer Menge.
            zeilen.Add(new SteuerkorrekturZeile(
                Bezeichnung: p.Bezeichnung,
                Menge: -p.Anzahl,
                EinzelpreisNetto: nettoBasis,
                Steuersatz: ustSatz,
                Kategorie: p.TaxCategory,
                Befreiungsgrund: p.TaxExemptionReason,
                Altzeile: true,
                PositionId: p.PositionId,
                ArtikelNr: p.ArtikelNr ?? "",
                Einheit: p.Einheit ?? "",
                RabattProzent: rabatt,
                EinzelpreisBrutto: p.EinzelpreisBrutto > 0 ? p.EinzelpreisBrutto : null));

            // NEU-Zeile mit neuer Behandlung.
            var kNeu = festBrutto
                ? Preisgenauigkeit.RundePreis(bruttoOhne / (1 + steuersatz / 100m))
                : nettoBasis;
            // The positive quantity mirrors the negative one of the old line, so each position
            // nets to zero quantity.
            zeilen.Add(new SteuerkorrekturZeile(
                Bezeichnung: p.Bezeichnung,
                Menge: p.Anzahl,
                EinzelpreisNetto: kNeu,                                   // bei Festbrutto aus Brutto rückgerechnet
                Steuersatz: steuersatz,
                Kategorie: neuBehandlung?.Kategorie,
                Befreiungsgrund: neuBehandlung?.Befreiungsgrund,
                Altzeile: false,
                PositionId: p.PositionId,
                ArtikelNr: p.ArtikelNr ?? "",
                Einheit: p.Einheit ?? "",
                RabattProzent: rabatt,
                EinzelpreisBrutto: festBrutto ? bruttoOhne : null));      // bei FestNetto: Brutto vom Engine
        }

        // Only FesterBrutto switches the calculation to gross-based, so any other or new agreement
        // value is treated as fixed net.
        bool festNetto = preisvereinbarung != Preisvereinbarung.FesterBrutto;
        var summen = new List<(decimal SatzProzent, decimal Netto, decimal Ust)>();
        decimal einzelNetto = 0m, einzelBrutto = 0m;
        foreach (var z in zeilen)
        {
            var b = BelegZeilenRechner.Berechne(Belegzeile(z), festNetto);
            einzelNetto += b.Netto;
            einzelBrutto += b.Brutto;
            // Buckets are keyed by the exact rate, so old and new lines at the same rate merge
            // into one bucket. Buckets keep the order in which each rate first appears.
            int idx = summen.FindIndex(x => x.SatzProzent == z.Steuersatz);
            if (idx < 0)
                summen.Add((z.Steuersatz, b.Netto, b.Ust));
            else
                summen[idx] = (z.Steuersatz, summen[idx].Netto + b.Netto, summen[idx].Ust + b.Ust);
        }

        // The old lines are negative, so the sum over all lines is already the difference between
        // the new and old values.
        decimal nettoDelta = einzelNetto;                  // einzelNetto = ALT.Netto + NEU.Netto (jeweils ≤ 0 / ≥ 0)
        // VAT delta is gross minus net, not the sum of the bucket VAT values.
        decimal ustDelta = einzelBrutto - einzelNetto;
        decimal bruttoDelta = einzelBrutto;                // analog: einzelBrutto = ALT.Brutto + NEU.Brutto

        return new SteuerkorrekturErgebnis(
            Zeilen: zeilen,
            NettoDelta: nettoDelta,
            UstDelta: ustDelta,
            BruttoDelta: bruttoDelta,
            Richtung: Klassifiziere(nettoDelta, ustDelta, bruttoDelta),
            ProSteuersatz: summen
                .Select(b => new SteuerBucketSumme(b.SatzProzent, b.Netto, b.Ust))
                .ToList());
    }

    /// <summary>
    /// Baut für eine Korrektur-Zeile die Eingabe für <see cref="BelegZeilenRechner"/>.
    /// Wenn die Zeile einen Brutto-Wert trägt (Festbrutto), wird <see cref="InvoiceCalculationLine.EinzelpreisBrutto"/>
    /// gesetzt – sonst Netto→Brutto wie in der Belegpersistenz (gleiche Rundungs-/Eingabebasis).
    /// </summary>
    public static InvoiceCalculationLine Belegzeile(SteuerkorrekturZeile zeile) => new()
    {
        Menge = zeile.Menge,
        EinzelpreisNetto = zeile.EinzelpreisNetto,
        EinzelpreisBrutto = zeile.EinzelpreisBrutto ?? zeile.EinzelpreisNetto * (1 + zeile.Steuersatz / 100m),
        RabattProzent = zeile.RabattProzent,
        UmsatzsteuerProzent = zeile.Steuersatz,
        Category = zeile.Kategorie ?? InvoiceLineMapper.ResolveCategoryFromRate(zeile.Steuersatz),
        TaxExemptionReason = zeile.Befreiungsgrund,
        Quelle = "Steuerkorrektur",
    };

    /// <summary>
    /// Klassifiziert den Korrektur-Modus deterministisch aus den Deltas.
    /// Mehrstufig: Brutto &lt; 0 → Mindernd; Brutto &gt; 0 → Erhöhend; Brutto = 0,
    /// aber NettoDelta oder UstDelta ≠ 0 → SteuerNeutral; alles 0 → Neutral.
    /// </summary>
    private static KorrekturRichtung Klassifiziere(decimal nettoDelta, decimal ustDelta, decimal bruttoDelta)
    {
        // Gross decides first. Example: under a fixed gross price, 19% to 7% leaves gross at 0,
        // raises net and lowers VAT, so the result is SteuerNeutral.
        if (bruttoDelta < 0m) return KorrekturRichtung.Mindernd;
        if (bruttoDelta > 0m) return KorrekturRichtung.Erhoehend;
        if (nettoDelta != 0m || ustDelta != 0m)
            return KorrekturRichtung.SteuerNeutral;
        return KorrekturRichtung.Neutral;
    }
}

/// <summary>
/// Korrektur-Zustell-Protokoll: hält fest, ob und wie die bereinigte
/// Rechnung an den Kunden zugestellt wurde.
///
/// <para>Idempotenz-Regel: <see cref="SteuerkorrekturDokumentation.VersandZeitpunkt"/>
/// gesetzt ⇒ kein zweiter Versand wird protokolliert.</para>
/// </summary>
public static class SteuerkorrekturZustellProtokoll
{
    public static bool ProtokolliereVersand(
        SteuerkorrekturDokumentation dokumentation,
        DateTime zeitpunkt,
        string versandArt,
        string empfaenger)
    {
        if (dokumentation == null) return false;
        // Only the first delivery is recorded. Later calls return false and leave the stored time,
        // method and recipient unchanged.
        if (dokumentation.VersandZeitpunkt.HasValue) return false;
        dokumentation.VersandZeitpunkt = zeitpunkt;
        dokumentation.VersandArt = versandArt;
        dokumentation.VersandEmpfaenger = empfaenger;
        return true;
    }
}
