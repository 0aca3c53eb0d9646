using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Rechnet eine <em>Pauschal</em>minderung in eine vollständige
/// <see cref="WertkorrekturEingabeZeile"/> um.
///
/// Die Minderung ist ein <b>Geldwert</b>, die Korrektur will aber einen
/// <b>Einzelpreis</b>. Dieser wird gegen die Originalmenge der Position gebildet.
/// </summary>
public static class PauschalMinderungUmrechner
{
    /// <summary>Schlüsselpräfix dieser Schicht (<c>Correction.Pauschale.…</c>).</summary>
    private const string P = "Correction.Pauschale.";

    /// <summary>
    /// Wandelt eine Pauschal­minderung in eine Wertkorrektur um.
    /// </summary>
    /// <param name="original">Die Originalposition. <c>null</c> → Fehlermeldung.</param>
    /// <param name="eingabe">Die buchhalterische Minderung. <c>null</c> oder ein nicht
    /// erkennbarer Modus → Fehlermeldung.</param>
    /// <param name="bruttoModus"><c>true</c>, wenn die Anzeigebeträge bereits
    /// USt-<b>brutto</b> sind (Privatanwender-Darstellung); sonst netto.</param>
    /// <param name="bereitsKorrigierterWert">Was aus früheren Korrekturen an dieser
    /// Position schon ermittelt wurde — ein bereits vollständig korrigierter
    /// Restwert wird nicht erneut korrigiert.</param>
    public static PauschalMinderungErgebnis Erzeuge(
        WertkorrekturOriginalZeile original,
        PauschalMinderungEingabe eingabe,
        bool bruttoModus,
        decimal bereitsKorrigierterWert = 0m,
        decimal? gesamtwert = null)
    {
        if (original is null || eingabe is null)
        {
            return Fehler(KorrekturMeldung.Aus($"{P}OhneOriginal",
                "Ohne Originalposition und Eingabe lässt sich keine Minderung bilden."));
        }

        // ---- Die Menge: die einzige ableitbare Bezugsgröße ------------------
        // Eine Minderung ist ein Geldwert. Ein Einzelpreis lässt sich daraus nur
        // gegen eine Menge bilden. Die einzige Menge, die wir sicher kennen, ist
        // jene der Originalposition. Ist auch die nicht da, ist nichts ableitbar.
        var menge = original.Menge;
        // The unit price is derived by dividing by the original quantity, so a zero or negative
        // quantity must stop here.
        if (menge <= 0m)
        {
            return Fehler(KorrekturMeldung.Aus($"{P}OhneMenge",
                "Diese Position trägt keine Menge — eine Pauschalminderung ist nicht ableitbar."));
        }

        // A supplied total value takes precedence; otherwise the line is recomputed, gross or net
        // to match the display mode.
        var geminderterWert = gesamtwert
            ?? BelegZeilenRechner.Anzeigebetrag(
                BelegZeilenRechner.Berechne(menge, original.EinzelpreisNetto,
                    original.EinzelpreisBrutto, original.RabattProzent,
                    original.UmsatzsteuerProzent, !bruttoModus),
                bruttoModus);

        var restwert = geminderterWert - bereitsKorrigierterWert;
        // A remainder of half a cent or less counts as fully corrected.
        if (restwert <= 0.005m)
        {
            return Fehler(KorrekturMeldung.Aus($"{P}BereitsVollstaendig",
                "Diese Position ist bereits vollständig korrigiert."));
        }

        // ---- Der Korrekturbetrag ---------------------------------------------
        decimal minderung;
        switch (eingabe.Modus)
        {
            case PauschalMinderungModus.VollstaendigNichtErbracht:
                // A full reduction takes the remaining value as it is, so it skips the later
                // exceedance check.
                minderung = restwert;
                break;

            case PauschalMinderungModus.AnteilProzent:
                var p = eingabe.Prozent.GetValueOrDefault();
                if (p <= 0m || p > 100m)
                {
                    return Fehler(KorrekturMeldung.Aus($"{P}ProzentUngueltig",
                        "Der nicht erbrachte Anteil muss zwischen 0 und 100 Prozent liegen."));
                }
                // The percentage applies to the full line value, not the remainder. For example,
                // 50 % of 100.00 is 50.00 even if 30.00 was already corrected, and the check below
                // then rejects it against the remainder of 70.00.
                minderung = Runde(geminderterWert * p / 100m);
                break;

            case PauschalMinderungModus.FesterKorrekturbetrag:
                var b = eingabe.Korrekturbetrag.GetValueOrDefault();
                if (b <= 0m)
                {
                    return Fehler(KorrekturMeldung.Aus($"{P}BetragUngueltig",
                        "Der vereinbarte Korrekturbetrag muss größer als 0,00 € sein."));
                }
                minderung = Runde(b);
                break;

            default:
                return Fehler(KorrekturMeldung.Aus($"{P}KeinModus",
                    "Für diese Position wurde kein Minderungsmodus gewählt."));
        }

        // Der volle Restwert ist zulässig, nur echte Überschreitung ablehnen.
        // 5E-3 = 0.005, damit ein auf den Cent gerundeter Vollbetrag nicht als
        // Überschreitung gilt.
        if (eingabe.Modus != PauschalMinderungModus.VollstaendigNichtErbracht
            && minderung > restwert + 5E-3m)
        {
            // The half-cent tolerance accepts a cent-rounded amount equal to the remainder. For
            // example, a remainder of 33.334 still allows 33.33 or 33.34.
            return Fehler(KorrekturMeldung.Aus($"{P}UeberRestwert",
                "Die Minderung ({0:N2} €) überschreitet den noch nicht korrigierten Wert dieser Position ({1:N2} €).",
                minderung, restwert));
        }

        // New unit price at the original quantity. Example: value 100.00, quantity 4, reduction
        // 25.00 gives 25.00 − 6.25 = 18.75. A negative earlier correction is added back to the
        // base.
        var einzelpreis = Preisgenauigkeit.RundePreis(
            (geminderterWert + Math.Max(0m, -bereitsKorrigierterWert)) / menge - minderung / menge);
        if (einzelpreis < 0m)
        {
            // The price never goes below zero, even after rounding or with a large earlier
            // correction.
            einzelpreis = 0m;
        }
        return new PauschalMinderungErgebnis(new WertkorrekturEingabeZeile(
            original.PositionId, einzelpreis, menge), Array.Empty<string>(), Array.Empty<KorrekturMeldung>());
    }

    /// <summary>
    /// Ergebnis ohne Eingabezeile, das nur die übergebene Meldung trägt.
    /// </summary>
    private static PauschalMinderungErgebnis Fehler(KorrekturMeldung meldung) =>
        new(EingabeZeile: null, new[] { meldung.Text }, new[] { meldung });

    private static decimal Runde(decimal wert) =>
        Math.Round(wert, 2, MidpointRounding.AwayFromZero);
}
