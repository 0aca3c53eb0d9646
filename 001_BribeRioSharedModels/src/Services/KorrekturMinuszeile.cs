using System;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Erkennt Minuszeilen: Zeilen, deren Betrag (Menge × Einzelpreis, netto
/// oder brutto) negativ ist. Eine Menge nahe null zählt dabei als 1.
/// </summary>
public static class KorrekturMinuszeile
{
    /// <summary>
    /// Toleranz gegen Rundungsfehler, für Menge und Zeilenbetrag.
    /// </summary>
    private const decimal Toleranz = 0.00005m;

    /// <summary>
    /// A zero quantity is taken as 1, so the unit price alone decides.
    /// </summary>
    public static bool Ist(decimal menge, decimal einzelpreisNetto, decimal einzelpreisBrutto)
    {
        // Eine Menge nahe null zählt als 1.
        var betragsmenge = Math.Abs(menge) < Toleranz ? 1m : menge;

        // Either price alone is enough. A negative quantity with a positive price also counts.
        return betragsmenge * einzelpreisNetto < -Toleranz
            || betragsmenge * einzelpreisBrutto < -Toleranz;
    }

    /// <inheritdoc cref="Ist(decimal, decimal, decimal)"/>
    public static bool Ist(DokumentPositionSnapshot position)
    {
        // A null position is never a minus line.
        return position != null && Ist(position.Anzahl, position.EinzelpreisNetto, position.EinzelpreisBrutto);
    }

    /// <inheritdoc cref="Ist(decimal, decimal, decimal)"/>
    public static bool Ist(MengenkorrekturOriginalZeile zeile)
    {
        return zeile != null && Ist(zeile.Menge, zeile.EinzelpreisNetto, zeile.EinzelpreisBrutto);
    }
}
