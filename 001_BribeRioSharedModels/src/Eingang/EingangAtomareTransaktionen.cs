/*
 * Request records describe atomic intake operations: handing one intake position to the workshop,
 * or saving a whole intake with its header and positions. Only the post-processing request
 * validates itself; it checks its own ids, versions, timestamps and positions before any work uses
 * it.
 */
namespace BribeRio.SharedModels.Eingang;

#region Transaktions-Vertraege

/// <summary>
/// Atomarer Auftrag: markiert eine Eingangsposition als an die Werkstatt uebergeben.
/// </summary>
public sealed record EingangWerkstattUebergabeRequest(
    int EingangspositionId,
    long ErwarteteRowVersion,
    DateTime ZeitpunktUtc,
    string Zielort,
    int? ErstelltVonMitarbeiterId = null);

/// <summary>
/// Atomarer Auftrag: sichert Eingangsdaten als Gesamtheit.
/// Jede Eingangsposition wird optimistisch gegen ihre bisherige RowVersion geprueft.
/// </summary>
public sealed record EingangNachbearbeitungRequest(
    int EingangsvorgangId,
    long ErwarteteRowVersion,
    EingangNachbearbeitungKopf Kopf,
    IReadOnlyList<EingangNachbearbeitungPosition> Positionen,
    DateTime ZeitpunktUtc,
    int? ErstelltVonMitarbeiterId = null)
{
    /// <summary>
    /// Checks run in a fixed order and stop at the first failure with an ArgumentException or
    /// ArgumentOutOfRangeException, so an empty position list passes.
    /// </summary>
    public void Validiere()
    {
        // These come first because later steps read Kopf.EingangAmUtc and enumerate Positionen.
        ArgumentNullException.ThrowIfNull(Kopf);
        ArgumentNullException.ThrowIfNull(Positionen);
        PruefeIdUndVersion(EingangsvorgangId, ErwarteteRowVersion, nameof(EingangsvorgangId));
        EingangRepositoryVertrag.PruefeUtc(ZeitpunktUtc, nameof(ZeitpunktUtc));
        EingangRepositoryVertrag.PruefeUtc(Kopf.EingangAmUtc, nameof(Kopf.EingangAmUtc));

        // Groups positions by id and reports the first repeated key; for ids 5, 7, 5 the message
        // names 5.
        var doppelt = Positionen.GroupBy(x => x.EingangspositionId).FirstOrDefault(g => g.Count() > 1);
        if (doppelt is not null)
            throw new ArgumentException($"Die Eingangsposition {doppelt.Key} ist mehrfach im Request enthalten.", nameof(Positionen));

        // Each position needs a positive id and version, a quantity above zero (0 and negatives
        // fail) and a non-blank label.
        foreach (var position in Positionen)
        {
            PruefeIdUndVersion(position.EingangspositionId, position.ErwarteteRowVersion, nameof(EingangNachbearbeitungPosition.EingangspositionId));
            if (position.Menge <= 0)
                throw new ArgumentOutOfRangeException(nameof(Positionen), "Die Menge muss groesser als 0 sein.");
            if (string.IsNullOrWhiteSpace(position.Bezeichnung))
                throw new ArgumentException("Jede Position braucht eine Bezeichnung.", nameof(Positionen));
        }
    }

    /// <summary>
    /// Zero counts as invalid for both values, and the version is only checked once the id has
    /// passed.
    /// </summary>
    private static void PruefeIdUndVersion(int id, long version, string parameterName)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(parameterName, "Die ID muss positiv sein.");
        if (version <= 0) throw new ArgumentOutOfRangeException(parameterName, "Die erwartete RowVersion muss positiv sein.");
    }
}

/// <summary>
/// Fachliche Eingangskopfdaten.
/// </summary>
public sealed record EingangNachbearbeitungKopf(
    DateTime EingangAmUtc,
    int? AngenommenVonMitarbeiterId,
    string? Absender,
    string? Versanddienstleister,
    string? Sendungsnummer,
    decimal? TatsaechlichePackstuecke,
    string? Verpackungszustand,
    string? Eingangsort,
    string? AktuellerAblageort,
    string? Notiz);
#endregion
