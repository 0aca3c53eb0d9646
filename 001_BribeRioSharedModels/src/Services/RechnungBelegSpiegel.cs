using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Services;

/// Die gemeinsame Regel, die den gebuchten Offen-/Bezahlt-Stand aus der echten Zahlungslage
/// ableitet: Zahlungsaufteilung über <see cref="BelegOffenePostenRechner.SplitZahlungen"/>,
/// Summen über <see cref="RechnungOffenePostenService"/> mit Cent-Toleranz, und die
/// Datumsprüfung über <see cref="BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum"/>.
/// Reine Regeldatei: keine Persistenz, keine Oberflaeche.
public static class RechnungBelegSpiegel
{
    /// Der zu spiegelnde Beleg-Stand: der bezahlte Betrag, der noch offene Betrag, und die
    /// Abschlussangabe. Offen ist nie negativ.
    public readonly record struct Stand(decimal BezahltBetrag, decimal OffenerBetrag, bool Bezahlt);

    /// Aus dem Bruttobetrag und der Zahlungslage abgeleiteter Stand. Eine storniert markierte
    /// Rechnung hat nie einen offenen Betrag; als bezahlt gilt sie nur, wenn Zahlungen vorliegen.
    public static Stand Berechne(decimal brutto,
        IEnumerable<ZahlungseingangModel> zahlungen,
        bool rechnungAlsBezahltMarkiert,
        bool storniert = false)
    {
        // Payments are split into real payments and corrections. Only the real part decides the
        // cancelled and manually-marked cases below.
        var aufteilung = BelegOffenePostenRechner.SplitZahlungen(zahlungen);
        var ausgegliche = RechnungOffenePostenService.Berechne(
            brutto, aufteilung.Bezahlt, aufteilung.Korrektur);

        if (storniert)
        {
            // Half a cent is the tolerance: 0.004 counts as no payment.
            var bezahlt = aufteilung.Bezahlt > 0.005m;
            // A cancelled invoice never has an open amount. Its paid amount is shown only when
            // real payments exist.
            return new Stand(
                bezahlt ? ausgegliche.BeglichenerBetrag : 0m,
                0m,
                bezahlt);
        }

        // Rechnung manuell als bezahlt markiert, obwohl keine Zahlung vorliegt: die gesamte
        // Forderung gilt als beglichen, es bleibt kein offener Rest.
        if (rechnungAlsBezahltMarkiert && aufteilung.Bezahlt <= 0.005m)
        {
            // With the manual mark and no real payment, the whole effective claim counts as paid.
            return new Stand(ausgegliche.EffektiveForderung, 0m, true);
        }

        // Overpayment also counts as paid, and a negative open amount is shown as 0. With the
        // manual mark and real payments, the computed open rest is kept while Bezahlt is true.
        var istBezahlt = rechnungAlsBezahltMarkiert || ausgegliche.IstAusgeglichen || ausgegliche.IstGuthaben;
        return new Stand(
            ausgegliche.BeglichenerBetrag,
            Math.Max(0m, ausgegliche.OffenerBetrag),
            istBezahlt);
    }

    /// Das Zahlungsdatum des Belegs: zuerst das aus den Zahlungen ermittelte Zuflussdatum,
    /// dann ein brauchbares Zahlungsdatum des Dokuments, zuletzt das bisher gespeicherte Datum,
    /// sofern brauchbar. Nicht bezahlte Belege haben kein Zahlungsdatum.
    public static DateTime? Zahlungsdatum(
        bool bezahlt,
        IEnumerable<ZahlungseingangModel> zahlungen,
        DateTime? dokumentZahlungsdatum,
        DateTime? bisher)
    {
        // An unpaid document gets no date, even if payments exist.
        if (!bezahlt) return null;

        // The date derived from payments always takes precedence over stored dates.
        var abgeleitet = BelegOffenePostenRechner.ErmittleZuflussdatum(zahlungen);
        if (abgeleitet.HasValue) return abgeleitet;

        var brauchbareDokumentDatum = BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(dokumentZahlungsdatum)
            ? dokumentZahlungsdatum
            : null;
        if (brauchbareDokumentDatum.HasValue) return brauchbareDokumentDatum;

        // A stored date is returned only if it passes the same check as the document date.
        return BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(bisher) ? bisher : null;
    }
}
