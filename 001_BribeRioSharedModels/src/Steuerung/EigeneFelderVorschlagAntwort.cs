/*
 * Immutable init-only reply whose properties all default to non-null values, so an unset reply
 * carries empty strings and no entries.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>Wawi→Server: fertig ausgewertete Eigene-Felder-Einträge eines Prozesslaufs.</summary>
public sealed record EigeneFelderVorschlagAntwort
{
    public string VorschlagId { get; init; } = "";
    public string Modul { get; init; } = "";
    /// <summary>
    /// Defaults to "offen" when the sender leaves it unset.
    /// </summary>
    public string Stand { get; init; } = "offen";
    public bool Wiederholung { get; init; }
    public IReadOnlyList<EigeneFelderEintragErgebnis> Eintraege { get; init; } = [];
}
