using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Berechnet die konfigurierten Kennzahl-Spalten einer Kundenstamm-Analyse in einem Aufruf.
/// </summary>
public interface IKundenKennzahlRepository
{
    /// <summary>
    /// Wertet alle uebergebenen Kennzahl-Anforderungen aus.
    /// </summary>
    /// <param name="anforderungen">Je Kennzahl-Spalte eine Anforderung.</param>
    /// <param name="firmaId">Firma der Berechnung.</param>
    /// <param name="jetzt">Stichtag fuer zeitraumbezogene Kennzahlen.</param>
    /// <param name="ct">Abbruch-Token.</param>
    Task<KundenKennzahlErgebnis> BerechneAsync(IReadOnlyList<KundenKennzahlAnforderung> anforderungen, int firmaId,
        DateTime jetzt, CancellationToken ct = default);
}
