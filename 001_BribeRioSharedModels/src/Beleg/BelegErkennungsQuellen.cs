namespace BribeRio.SharedModels.Beleg;

/// <summary>
/// Welche Merkmale am Belegbild automatisch erkannt wurden.
/// </summary>
public sealed class BelegErkennungsQuellen
{
    public bool RechnungsNrErkannt { get; set; }
    public bool DatumErkannt { get; set; }
    public bool FaelligkeitErkannt { get; set; }

    /// <summary>Woher die Fälligkeit stammt. Für die Anzeige.</summary>
    public string? FaelligkeitQuelle { get; set; }
    public bool BetragErkannt { get; set; }
    public bool LieferantErkannt { get; set; }
    public bool IbanErkannt { get; set; }
    public bool SkontoErkannt { get; set; }

    // ── Steuersätze ──

    /// <summary>Hinweis zum Steuersatz-Ergebnis. Null = nichts zu berichten.</summary>
    public string? SteuerfallHinweis { get; set; }
    public bool SteuerfallGeprueft { get; set; }
    public bool SteuerfallGeklaert { get; set; }
    /// <summary>Wie der Steuersatz ermittelt wurde. Null = unbekannt.</summary>
    public string? SteuersatzQuelle { get; set; }

    /// <summary>Gleicht die Erkennung mit dem aktuellen Beleg ab: ein Merkmal bleibt nur
    /// erkannt, solange der Beleg-Wert noch dem erkannten Wert entspricht.</summary>
    public BelegErkennungsQuellen AbgeglichenMit(BelegModel aiBeleg, BelegModel beleg)
    {
        // Returns this same instance, not a copy, when an input is null or both are the same
        // object.
        if (aiBeleg == null || beleg == null || ReferenceEquals(aiBeleg, beleg)) return this;
        // Ignores case and surrounding blanks; null, "" and "  " all compare equal, so two missing
        // values keep the flag.
        static string S(string? s) => (s ?? string.Empty).Trim().ToUpperInvariant();
        // Inclusive tolerance of 0.02: 100.00 vs 100.02 still matches, 100.03 does not.
        static bool NaheBei(decimal a, decimal b) => Math.Abs(a - b) <= 0.02m;

        return new BelegErkennungsQuellen
        {
            RechnungsNrErkannt = RechnungsNrErkannt
                && S(beleg.ExterneRechnungsNr) == S(aiBeleg.ExterneRechnungsNr),
            DatumErkannt = DatumErkannt
                && beleg.Rechnungsdatum.Date == aiBeleg.Rechnungsdatum.Date,
            FaelligkeitErkannt = FaelligkeitErkannt
                && beleg.FaelligAm.Date == aiBeleg.FaelligAm.Date,
            BetragErkannt = BetragErkannt && NaheBei(beleg.Brutto, aiBeleg.Brutto),
            LieferantErkannt = LieferantErkannt
                && S(beleg.ZahlungsempfaengerName) == S(aiBeleg.ZahlungsempfaengerName),
            IbanErkannt = IbanErkannt && S(beleg.Iban) == S(aiBeleg.Iban),
            SkontoErkannt = SkontoErkannt
                && beleg.SkontoProzent == aiBeleg.SkontoProzent,
            FaelligkeitQuelle = beleg.FaelligAm.Date == aiBeleg.FaelligAm.Date
                ? FaelligkeitQuelle : null,
            SteuersatzQuelle = beleg.SteuersatzProzent == aiBeleg.SteuersatzProzent
                ? SteuersatzQuelle : null,
            SteuerfallHinweis = SteuerfallHinweis,
            SteuerfallGeprueft = SteuerfallGeprueft,
            SteuerfallGeklaert = SteuerfallGeklaert,
        };
    }
}
