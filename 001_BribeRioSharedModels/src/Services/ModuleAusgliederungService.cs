/*
 * Enums for address correction targets, activity kinds, errors in correction input, gaps in a
 * lost-quote record, follow-up kinds of an order cancellation, states of a finalization run and
 * idempotency outcomes.
 */
using System.Diagnostics.CodeAnalysis;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Values start at 1, so 0 matches no member; Beide is 3, the bitwise OR of the other two, but the
/// enum carries no Flags attribute.
/// </summary>
public enum AdressBerichtigungZiel
{
    /// <summary>Nur die vom Beleg genutzte Rechnungsadresse.</summary>
    Rechnungsadresse = 1,

    /// <summary>Nur die vom Beleg genutzte Lieferadresse.</summary>
    Lieferadresse = 2,

    /// <summary>Beide vom Beleg genutzten Anschriften.</summary>
    Beide = 3,
}

public enum AktivitaetsArt
{
    Angelegt,
    Geaendert,
    Geloescht,
}

public enum AngabenBerichtigungsFehler
{
    NichtGesetzt,
    KeineAngaben,
    FeldFehlt,
    NeuerWertFehlt,
    KundentextFehlt,
}

public enum AngebotVerlustgrundLuecke
{
    Keine,
    Grund,
    Bemerkung,
}

public enum AuftragStornoFolgeArt
{
    Lieferung,
    Abrechnung,
    Beschaffung,
    Bestaetigung,
    Sonstiges,
}

/// <summary>
/// NichtGesetzt is member 0, which keeps a state that was never set apart from Started.
/// </summary>
public enum FinalisierungsVorgangStatus
{
    NichtGesetzt,
    Started,
    Completed,
    ReconcileRequired,
    ResolvedAsCompleted,
    ResolvedAsNotExecuted,
}

/// <summary>
/// NichtGesetzt at 0 keeps an outcome that was never set apart from Ausfuehren and the other
/// outcomes.
/// </summary>
public enum IdempotenzErgebnisArt
{
    NichtGesetzt,
    VorhandenesErgebnis,
    Konflikt,
    ReconcileBlockiert,
    Ausfuehren,
}
