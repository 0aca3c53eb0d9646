using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Datenzugriff fuer die Bankabstimmung: Zeitraum-Lesen, Abgleichen, Loeschen.
/// </summary>
public interface IBankabstimmungRepository : BribeRio.SharedModels.Buchhaltung.IBankUmsatzAblage
{
    /// <summary>Aendert den Abstimmungsstatus einer Transaktion.</summary>
    Task UpdateAbstimmungStatusAsync(int id, BankAbstimmungStatus status);

    /// <summary>
    /// Liefert die Transaktionen im Datumsfilter von-bis.
    /// </summary>
    Task<IReadOnlyList<BankTransaktionModel>> GetTransaktionenImZeitraumAsync(
        DateTime von, DateTime bis);

    /// <summary>Liefert eine einzelne Transaktion per Id.</summary>
    Task<BankTransaktionModel?> GetTransaktionAsync(int transaktionId);

    /// <summary>
    /// Liefert die Ids aller Transaktionen, die dem Beleg zugeordnet sind.
    /// </summary>
    Task<IReadOnlyList<int>> GetTransaktionIdsMitBelegAsync(int belegId);

    /// <summary>
    /// Gleicht die Transaktion mit dem Beleg ab.
    /// </summary>
    Task AbgleichenAsync(int transaktionId, int belegId);

    /// <summary>
    /// Erledigt den Umsatz ohne Buchungsbeleg.
    /// </summary>
    Task ErledigenOhneBelegAsync(int transaktionId);

    /// <summary>
    /// Erledigt den Umsatz ohne Beleg, sofern er noch offen ist; <c>false</c> heißt:
    /// nicht mehr zuordenbar. Ohne eigene Umsetzung nicht unterstuetzt.
    /// </summary>
    public Task<bool> AbgleichenOhneBelegWennOffenAsync(int transaktionId)
        => Task.FromException<bool>(new NotSupportedException(
            $"{nameof(AbgleichenOhneBelegWennOffenAsync)} wird von dieser Datenbank nicht unterstuetzt."));

    /// <summary>
    /// Gleicht den Umsatz mit dem Beleg ab, sofern er noch offen ist. <c>false</c> heißt:
    /// Umsatz nicht mehr zuordenbar.
    /// </summary>
    Task<bool> AbgleichenWennOffenAsync(int transaktionId, int belegId);

    /// <summary>
    /// Loescht den Abgleich wieder und setzt den Status auf Offen.
    /// </summary>
    Task LoescheAbgleichAsync(int transaktionId);
}
