using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Rechnen;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Netto-/Steuer-/Brutto-Summen einer Bestellung, kaufmännisch auf Cent gerundet.</summary>
public readonly struct EinkaufSummen(decimal netto, decimal steuer, decimal brutto)
{
    /// <summary>
    /// The amounts are stored as given; rounding is the caller's job, as in EinkaufSummenRechner.
    /// </summary>
    public decimal Netto { get; } = netto;
    public decimal Steuer { get; } = steuer;
    public decimal Brutto { get; } = brutto;

    /// <summary>
    /// Result for null or empty position lists.
    /// </summary>
    public static EinkaufSummen Leer => new(0m, 0m, 0m);
}

/// <summary>
/// Summen-Rechenwerk für den Einkaufs-Bestellvorgang. Rein, ohne Datenbank
/// und Bedienoberfläche.
/// </summary>
public static class EinkaufSummenRechner
{
    /// <summary>Rundet kaufmännisch auf Cent.</summary>
    public static decimal Runde(decimal wert) => Math.Round(wert, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Effektiver Bruttopreis einer Position: der führende Brutto-EK, ersatzweise
    /// netto + Steuer mit dem Positionssteuersatz.
    /// </summary>
    public static decimal EffektiverBruttopreis(EinkaufBestellPosition position)
    {
        if (position == null)
            return 0m;

        // A gross price of 0 or below counts as missing, and the gross price is derived from the
        // net price and the line's tax rate.
        return position.EkPreisBrutto > 0m
            ? position.EkPreisBrutto
            : PreisUmrechnung.BruttoAusNetto(position.EkPreisNetto, position.MwstSatz);
    }

    /// <summary>Zeilen-Netto einer Position: Menge × Netto-EK, kaufmännisch gerundet.</summary>
    public static decimal ZeilenNetto(EinkaufBestellPosition position)
        => position == null ? 0m : Runde(position.Menge * position.EkPreisNetto);

    /// <summary>Zeilen-Brutto einer Position: Menge × effektiver Brutto-EK, gerundet.</summary>
    public static decimal ZeilenBrutto(EinkaufBestellPosition position)
        => position == null ? 0m : Runde(position.Menge * EffektiverBruttopreis(position));

    /// <summary>Zeilen-Steuer einer Position: Brutto minus Netto.</summary>
    public static decimal ZeilenSteuer(EinkaufBestellPosition position)
        => position == null ? 0m : ZeilenBrutto(position) - ZeilenNetto(position);

    /// <summary>
    /// Summiert alle Positionen: Netto = Summe der Zeilen-Netto-Beträge, Brutto = Summe der
    /// Zeilen-Brutto-Beträge, Steuer = Brutto minus Netto. <c>null</c>-Positionen zählen nicht.
    /// </summary>
    public static EinkaufSummen Berechne(IEnumerable<EinkaufBestellPosition> positionen)
    {
        // Null input and a list of only null entries both give zero totals.
        if (positionen == null)
            return EinkaufSummen.Leer;

        var liste = positionen.Where(p => p != null).ToList();
        if (liste.Count == 0)
            return EinkaufSummen.Leer;

        // Each line is rounded before summing, so totals match the printed line amounts. For
        // example 3 × 0.335 gives 1.01 per line, and two lines give 2.02, not 2.01.
        decimal netto = liste.Sum(ZeilenNetto);
        decimal brutto = liste.Sum(ZeilenBrutto);
        // Tax is gross minus net rather than a sum of rounded line taxes, so net + tax = gross
        // always holds exactly.
        return new EinkaufSummen(netto, brutto - netto, brutto);
    }

    /// <summary>
    /// Gesamt aus einem Pauschalbruttobetrag: Brutto kaufmännisch gerundet, Netto daraus
    /// mit dem Steuersatz zurückgerechnet, Steuer = Rest.
    /// </summary>
    public static EinkaufSummen AusPauschalbetrag(decimal bruttoBetrag, decimal mwstSatz)
    {
        // Gross is rounded first so that net is derived from the amount actually charged.
        decimal brutto = Runde(bruttoBetrag);
        decimal netto = PreisUmrechnung.NettoAusBrutto(brutto, mwstSatz);
        // Tax is the remainder, which keeps net + tax = gross despite rounding in the net
        // calculation.
        return new EinkaufSummen(netto, brutto - netto, brutto);
    }

    /// <summary>
    /// Schreibt Netto- und Bruttosumme aus den Positionen in die Bestellung
    /// (<see cref="EinkaufBestellung.NettoSumme" />, <see cref="EinkaufBestellung.BruttoSumme"/>)
    /// und gibt sie zur Kontrolle zurück.
    /// </summary>
    public static EinkaufSummen SchreibeSummen(
        EinkaufBestellung bestellung,
        IEnumerable<EinkaufBestellPosition> positionen)
    {
        var summen = Berechne(positionen);
        // A null order still gets its totals computed and returned, with nothing written.
        if (bestellung != null)
        {
            bestellung.NettoSumme = summen.Netto;
            bestellung.BruttoSumme = summen.Brutto;
        }
        return summen;
    }
}
