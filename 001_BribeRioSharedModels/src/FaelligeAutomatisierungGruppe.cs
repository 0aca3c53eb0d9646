using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels;

// Gemeinsame Modelle für den Monatskalender und die Aufgabenliste.
//
// Liegen hier und nicht bei den Fensteransichten, weil mehrere Dienste dieselben
// Formen brauchen: den Kalender zu füllen, die Aufgabenliste zu füllen und
// beide in die Druckvorlagen zu schicken. Hier ohne Bibliotheksabhängigkeit,
// so dass die Regeln ohne Supabase prüfbar bleiben.

/// <summary>
/// Eine offene Automatisierung und ihre fälligen Termine.
///
/// Eine Automatisierung soll in der Masse (Monatsbericht, Aufgabenliste) nur
/// einmal vorkommen; ihre fälligen Termine werden deshalb hier zusammengefasst.
/// </summary>
public sealed class FaelligeAutomatisierungGruppe
{
    public required DokumentAutomatisierung Automatisierung { get; init; }
    /// <summary>
    /// Order is not enforced here: AeltesterTermin relies on the creator storing the periods sorted
    /// oldest first.
    /// </summary>
    public IReadOnlyList<FaelligeAutomatisierungPeriode> Perioden { get; init; } =
        Array.Empty<FaelligeAutomatisierungPeriode>();

    /// <summary>Der älteste fällige Termin, also der erste in <see cref="Perioden"/>.</summary>
    public FaelligeAutomatisierungPeriode AeltesterTermin => Perioden[0];

    /// <summary>
    /// Number of due dates for this automation, i.e. how many periods were folded into the single
    /// row.
    /// </summary>
    public int Anzahl => Perioden.Count;
}
