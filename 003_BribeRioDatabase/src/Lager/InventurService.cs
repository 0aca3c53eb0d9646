/*
 * Declares the exception types and result records used by the stock-taking (Inventur) operations.
 * Permission denials and process failures get separate exception types, but both derive from
 * InvalidOperationException, so a catch of that base type sees either one.
 */
using System;
using System.Collections.Generic;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur;

namespace BribeRio.Database.Lager
{
    /// <summary>
    /// Thrown for permission denials; kept a distinct type from InventurAblaufException so callers
    /// can handle the two cases differently.
    /// </summary>
    public sealed class InventurBerechtigungException : InvalidOperationException
    {
        public InventurBerechtigungException(string meldung) : base(meldung) { }
    }

    /// <summary>
    /// Fachlicher Abbruch mit Begründung. Getrennt von der Berechtigung.
    /// </summary>
    public sealed class InventurAblaufException : InvalidOperationException
    {
        /// <summary>Die einzelnen Hindernisse; die Exception-Meldung fasst sie zusammen.</summary>
        public IReadOnlyList<string> Hindernisse { get; }

        public InventurAblaufException(string meldung, IReadOnlyList<string>? hindernisse = null)
            : base(meldung)
        {
            // Without an explicit list, the message becomes the single obstacle, so Hindernisse is
            // never null; an explicitly passed empty list stays empty.
            Hindernisse = hindernisse ?? new[] { meldung };
        }
    }

    /// <summary>Ergebnis des Inventur-Starts.</summary>
    public sealed record InventurStartErgebnis(
        LagerplatzInventur Inventur,
        bool WarBereitsVorhanden,
        int PositionenAngelegt,
        bool KampagneZugeordnet = false);

    /// <summary>Ergebnis des SOLL-Neu-Einlesens.</summary>
    public sealed record InventurSollNeuEinlesenErgebnis(
        InventurPosition Position,
        bool SollGeaendert);

    /// <summary>Ergebnis des Abschlusses — inklusive Begleitfehler.</summary>
    public sealed record InventurAbschlussErgebnis(
        bool Erfolgreich,
        string? Fehler,
        LagerplatzInventur? Inventur,
        InventurAbschlussPlan? Plan,
        IReadOnlyList<InventurGebuchteZeile> Gebucht,
        IReadOnlyList<string> Begleitfehler)
    {
        /// <summary>
        /// True once any accompanying error is listed, regardless of Erfolgreich, so a successful
        /// close can still report them.
        /// </summary>
        public bool HatBegleitfehler => Begleitfehler.Count > 0;
    }
}
