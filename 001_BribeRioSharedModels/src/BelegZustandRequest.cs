/*
 * Defines immutable positional records for writing one document's state and for describing the
 * matching history entry, plus an exception for concurrency conflicts. The status fields in the
 * request are nullable, so a caller can leave any of them unset, and the context's Bemerkung
 * defaults to an empty string when omitted. Because the exception derives from
 * InvalidOperationException, handlers catching that base type also catch it.
 */
using System;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels;

/// <summary>
/// Schreibantrag fuer den Zustand eines einzelnen Belegs.
/// </summary>
public sealed record BelegZustandRequest(
    int BelegId,
    string BelegTyp,
    string BelegNummer,
    AuftragBearbeitungsstatus? Bearbeitungsstatus,
    AuftragLieferfortschritt? Lieferfortschritt,
    AuftragAbschlussart? Abschlussart,
    AuftragStornoGrund? StornoGrund,
    string StornoBemerkung,
    AuftragBearbeitungsstatus? StatusVorStorno,
    DateTime? StorniertAmUtc,
    Guid? StorniertVonBenutzerId,
    string StorniertVonName,
    string SpiegelStatus,
    bool Storniert);

/// <summary>
/// Mutationskontext fuer einen Historie-Eintrag.
/// </summary>
public sealed record BelegMutationskontext(
    int FirmaId,
    Guid RequestId,
    BelegHistorieEreignis Ereignis,
    string Feld,
    string AlterWert,
    string NeuerWert,
    string Quelle,
    Guid? BenutzerId,
    string BenutzerName,
    string Bemerkung = "");

/// <summary>
/// Optimistic-Concurrency-Verstoss: die Zeile wurde seit dem Lesen geaendert.
/// </summary>
public sealed class BelegZustandConflictException : InvalidOperationException
{
    /// <summary>
    /// Passes only the message to the base exception, leaving InnerException null.
    /// </summary>
    public BelegZustandConflictException(string nachricht) : base(nachricht) { }
    /// <summary>
    /// Keeps the triggering exception as InnerException so its stack trace is preserved.
    /// </summary>
    public BelegZustandConflictException(string nachricht, Exception inner) : base(nachricht, inner) { }
}
