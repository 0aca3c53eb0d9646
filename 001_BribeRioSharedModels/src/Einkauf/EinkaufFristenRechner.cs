using System;

namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Rückgabefrist und Garantiefrist an einer Einkaufsbestellung.
    ///
    /// <para>
    /// Die Rückgabefrist zählt in Tagen, die Garantiefrist in Monaten, beide ab einem Basisdatum.
    /// </para>
    ///
    /// <para>
    /// Die Berechnung ist bewusst rein – sie liest die Uhr nicht selbst, das heutige Datum wird
    /// ihr gegeben.
    /// </para>
    /// </summary>
    public static class EinkaufFristenRechner
    {
        /// <summary>
        /// Auf welches Datum die Frist zählt: auf den Tag der Lieferung, wo es einen gibt,
        /// sonst auf das Bestelldatum.
        /// </summary>
        public static DateTime? Basisdatum(DateTime? lieferdatumIst, DateTime? bestelldatum) =>
            lieferdatumIst ?? bestelldatum;

        /// <summary>
        /// Rückgabefrist in Tagen vom Basisdatum. Nichts ohne Basis oder ohne Tage – und <c>0</c> oder
        /// weniger ist keine Frist: eine Rückgabe "bis heute" gibt es nicht.
        /// </summary>
        public static DateTime? NachTagen(DateTime? basis, int? tage) =>
            basis is { } b && tage is { } t && t > 0 ? b.Date.AddDays(t) : null;

        /// <summary>
        /// Garantiefrist in Monaten vom Basisdatum – nichts ohne Basis oder ohne Monate, und <c>0</c>
        /// oder weniger ist keine Frist.
        /// </summary>
        public static DateTime? NachMonaten(DateTime? basis, int? monate) =>
            basis is { } b && monate is { } m && m > 0 ? b.Date.AddMonths(m) : null;

        /// <summary>
        /// Rückgabefrist und Garantiefrist aus den Stammdaten und dem Datum der Bestellung.
        /// </summary>
        public static (DateTime? RueckgabefristBis, DateTime? GarantieBis) AusStammdaten(
            DateTime? lieferdatumIst, DateTime? bestelldatum, int? rueckgabeTage, int? garantieMonate)
        {
            // The delivery date wins over the order date. Example: delivered 10 March with 14
            // return days gives 24 March. 31 January plus one month of warranty gives the last day
            // of February.
            var basis = Basisdatum(lieferdatumIst, bestelldatum);
            return (NachTagen(basis, rueckgabeTage), NachMonaten(basis, garantieMonate));
        }

        /// <summary>Ob die Frist verstrichen ist. Am letzten Tag noch nicht; ohne Frist nein.</summary>
        public static bool IstAbgelaufen(DateTime? frist, DateTime heute) =>
            frist is { } f && f.Date < heute.Date;

        /// <summary>
        /// Wieviele Tage von heute noch bleiben – <c>null</c> ohne Frist. Negativ, wenn sie verstrichen
        /// ist, <c>0</c> am letzten Tag.
        /// </summary>
        public static int? TageVerbleibend(DateTime? frist, DateTime heute) =>
            frist is { } f ? (int)(f.Date - heute.Date).TotalDays : null;
    }

    /// <summary>
    /// Der <see cref="EinkaufFristStand"/> einer Frist zum heutigen Tag.
    /// </summary>
    public static class EinkaufFristStandRechner
    {
        /// <summary>Wertet eine Frist zum Heute: verstrichen, der letzte Tag oder noch Tage.</summary>
        public static EinkaufFristStand Bewerte(DateTime? frist, DateTime heute)
        {
            // No deadline gives an empty state with an empty key.
            if (frist is not { } f) return new EinkaufFristStand(null, null, false, false, string.Empty);

            // Both dates drop their time first, so a deadline later today still counts as the last
            // day (0), not as expired.
            var verbleibend = (f.Date - heute.Date).Days;
            return verbleibend < 0
                ? new EinkaufFristStand(f.Date, verbleibend, true, false, "Purchasing.Overview.Deadline.Expired")
                : verbleibend == 0
                    ? new EinkaufFristStand(f.Date, 0, false, true, "Purchasing.Overview.Deadline.LastDay")
                    : new EinkaufFristStand(f.Date, verbleibend, false, false, "Purchasing.Overview.Deadline.DaysLeft");
        }
    }

    /// <summary>Welche Frist aus einem gelesenen Beleg übernommen wird.</summary>
    public static class EinkaufKiFristenUebernahme
    {
        /// <summary>Ein Datum vom Beleg gilt zuerst; sonst zählt die Dauer vom Beleg ab
        /// <paramref name="basis"/> – in Monaten oder Tagen, je nach <paramref name="inMonaten"/>;
        /// ergibt das nichts, bleibt die Frist aus den Stammdaten.</summary>
        /// <param name="inMonaten">Wahr, wenn die Dauer in Monaten zählt, sonst in Tagen.</param>
        public static DateTime? Waehle(DateTime? belegDatum, int? belegDauer,
            DateTime? stammdatenFrist, DateTime? basis = null, bool inMonaten = false)
        {
            // A date printed on the document wins even if it lies before the base date. Otherwise
            // a duration of 0 or less, or a missing base, falls back to the master data deadline.
            if (belegDatum is { } datum) return datum;
            return (inMonaten ? EinkaufFristenRechner.NachMonaten(basis, belegDauer)
                : EinkaufFristenRechner.NachTagen(basis, belegDauer)) ?? stammdatenFrist;
        }
    }
}
