using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Eine Suchgruppe der Belegsuche: Suchbegriffe, optional auf bestimmte
/// Felder eingeschränkt, und eine optionale Belegnummer.
/// </summary>
public sealed class BelegSuchGruppe
{
    /// <summary>
    /// Erstellt eine Gruppe aus den Begriffen und einem optionalen Feldfilter.
    /// </summary>
    public BelegSuchGruppe(
        IReadOnlyList<SuchBegriff> begriffe,
        Func<BelegSuchFeld, bool>? feldFilter = null)
    {
        // A null list becomes empty, and BelegSuchAnfrage then drops the group.
        Begriffe = begriffe ?? Array.Empty<SuchBegriff>();
        // A null filter allows every field; Erlaubt depends on this.
        FeldFilter = feldFilter;
    }

    /// <summary>
    /// Die in dieser Gruppe zu findenden Wörter.
    /// </summary>
    public IReadOnlyList<SuchBegriff> Begriffe { get; }

    /// <summary>
    /// Schränkt die Gruppe auf bestimmte Felder ein; leer heißt alle Felder.
    /// </summary>
    public Func<BelegSuchFeld, bool>? FeldFilter { get; }

    /// <summary>
    /// Die in der Eingabe enthaltene Belegnummer, falls vorhanden.
    /// </summary>
    public SuchBegriff? Nummer { get; init; }

    /// <summary>
    /// Prüft, ob ein Feld für diese Gruppe zulässig ist.
    /// </summary>
    public bool Erlaubt(BelegSuchFeld feld) => FeldFilter == null || FeldFilter(feld);
}
