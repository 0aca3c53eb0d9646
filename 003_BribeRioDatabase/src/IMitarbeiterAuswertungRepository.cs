using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels.HrAuswertung;

namespace BribeRio.Database;

/// <summary>
/// Repository für HR-Auswertungsdaten.
/// Verwaltet Vergütungen, Kostenchronik, Notizen und Audit-Log.
/// </summary>
public interface IMitarbeiterAuswertungRepository
{
    // ── Vergütung ──────────────────────────────────────────────────────────

    /// <summary>Alle Vergütungssätze eines Mitarbeiters, neueste zuerst</summary>
    Task<List<MitarbeiterVerguetung>> GetVerguetungenAsync(int mitarbeiterId);

    /// <summary>
    /// Vergütung die zum angegebenen Stichtag wirksam ist
    /// (PersonalID = mitarbeiterId, GueltigAb ≤ stichtag, GueltigBis == null oder ≥ stichtag)
    /// </summary>
    Task<List<MitarbeiterVerguetung>> GetAktiveVerguetungenAsync(int mitarbeiterId, DateTime stichtag);

    /// <summary>
    /// Returns the stored pay rate; every change to a rate can also be logged through the
    /// append-only audit log below.
    /// </summary>
    Task<MitarbeiterVerguetung> AddVerguetungAsync(MitarbeiterVerguetung v);
    Task<MitarbeiterVerguetung> UpdateVerguetungAsync(MitarbeiterVerguetung v);
    Task DeleteVerguetungAsync(int id);

    // ── Kostenchronik ──────────────────────────────────────────────────────

    /// <summary>
    /// Kostenverlauf für einen Mitarbeiter in einem Zeitraum (geplant vs. gebucht)
    /// </summary>
    Task<List<MitarbeiterKostenEintrag>> GetKostenAsync(
        int mitarbeiterId, DateTime von, DateTime bis);

    /// <summary>Alle Einträge eines Monats für einen Mitarbeiter</summary>
    Task<List<MitarbeiterKostenEintrag>> GetKostenByMonatAsync(
        int mitarbeiterId, int jahr, int monat);

    /// <summary>Alle Einträge eines Monats — alle Mitarbeiter</summary>
    Task<List<MitarbeiterKostenEintrag>> GetAlleKostenByMonatAsync(int jahr, int monat);

    /// <summary>
    /// Returns the stored cost entry.
    /// </summary>
    Task<MitarbeiterKostenEintrag> AddKostenEintragAsync(MitarbeiterKostenEintrag k);
    Task<MitarbeiterKostenEintrag> UpdateKostenEintragAsync(MitarbeiterKostenEintrag k);
    Task DeleteKostenEintragAsync(int id);

    // ── Notizen ────────────────────────────────────────────────────────────

    Task<List<MitarbeiterNotiz>> GetNotizenAsync(int mitarbeiterId);
    /// <summary>
    /// Returns the stored note.
    /// </summary>
    Task<MitarbeiterNotiz> AddNotizAsync(MitarbeiterNotiz n);
    Task<MitarbeiterNotiz> UpdateNotizAsync(MitarbeiterNotiz n);
    Task DeleteNotizAsync(int id);

    // ── Audit-Log (append-only) ────────────────────────────────────────────

    /// <summary>Änderungshistorie eines Mitarbeiters — neueste zuerst</summary>
    Task<List<VerguetungAuditLog>> GetAuditLogAsync(int mitarbeiterId);

    /// <summary>Schreibt einen Audit-Eintrag (kein Update/Delete vorgesehen)</summary>
    Task AddAuditLogAsync(VerguetungAuditLog log);

    // ── KPI-Berechnung ─────────────────────────────────────────────────────

    /// <summary>
    /// Monatliche Personalkosten = StundensatzNormal × Stunden aus REP_ZEIT_EREIGIS + REP_ARBEITSZEIT (Ist/Gebucht).
    /// Fehlende Vergütungssätze werden mit 0 bewertet.
    /// </summary>
    Task<decimal> GetMonatlichePersonalkostenAsync(int mitarbeiterId, int jahr, int monat);

    /// <summary>Monatliche Sachkosten aus Kostenchronik (Quelle == Haupt)</summary>
    Task<decimal> GetMonatlicheSachkostenAsync(int mitarbeiterId, int jahr, int monat);

    /// <summary>Sachkosten-Summe pro Kategorie für ein Jahr oder Monat (Quelle == Haupt)</summary>
    Task<Dictionary<string, decimal>> GetSachkostenNachKategorieAsync(
        int mitarbeiterId, int jahr, int? monat = null);

    /// <summary>Kostenverlauf — Personal + Sach pro Monat für ein Jahr</summary>
    Task<List<MonatsKostenZeile>> GetKostenverlaufAsync(int mitarbeiterId, int jahr);

    // ── Rangliste ──────────────────────────────────────────────────────────

    /// <summary>
    /// Rangliste aller aktiven Mitarbeiter nach Kosten und Leistung.
    /// Wird monatlich einmal berechnet und gecacht.
    /// </summary>
    Task<List<MitarbeiterRanglisteItem>> GetRanglisteAsync(
        int jahr, int? monat = null, string abteilung = null);
}
