namespace BribeRio.SharedModels.Statistik;

/// <summary>Nachbestell-Mengenberechnung.</summary>
public static class NachbestellRegel
{
    /// <summary>
    /// Takes the larger of the top-up to optimal stock and the rounded-up sales recommendation,
    /// both net of open orders; the minimum stock applies only when both are zero, e.g. mindest 5,
    /// verfuegbar 2, offen 1 gives 2.
    /// </summary>
    public static int Menge(
        int verfuegbar, int offen, int mindest, int optimal, decimal empfehlungAusVerkauf)
    {
        // Offene Bestellungen niemals negativ rechnen.
        offen = Math.Max(0, offen);
        var kMinus = Math.Max(0, optimal - verfuegbar - offen);
        // Rounds the recommendation up before subtracting open orders, so 3.2 with 1 open gives 3.
        var v = Math.Max(0, (int)Math.Ceiling(empfehlungAusVerkauf) - offen);
        var kandidat = Math.Max(kMinus, v);
        if (kandidat <= 0 && mindest > 0)
        {
            var m = mindest - verfuegbar - offen;
            if (m > 0) kandidat = m;
        }
        return kandidat;
    }

    public static int Zielbestand(int mindest, int maximal, decimal verkaufProMonat)
        // Ein gesetztes Maximum ist der Zielbestand, sonst Mindestbestand bzw.
        // aufgerundeter Monatsverkauf (der groessere Wert).
        => maximal > 0 ? maximal : Math.Max(mindest, (int)Math.Ceiling(verkaufProMonat));
}
