/*
 * Calendar view, priority and appointment status enums, each numbered implicitly from 0 in
 * declaration order.
 */
namespace BribeRio.SharedModels.Enums;

public enum KalenderAnsicht { Tag, Arbeitswoche, Woche, Monat, Agenda, Ressource }
public enum KalenderPrioritaet { Niedrig, Normal, Hoch }
public enum KalenderTerminStatus { Geplant, Bestaetigt, Erledigt, Abgesagt }
