using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels;

/// <summary>
/// Serialisierter Stand einer Teil-/Abschlagsrechnung, eingebettet in <c>Document.Titel</c>
/// als Fußzeilen-Marker (<c>V2#{Basis,Name,Pct,Abschlag,Gesamt,Bereits,InZw,Faellig,UstPct,Ziel,Rest,Art,Nr,Lb,Start,Ende,Sc,Ss}</c>).
/// Ermöglicht Dokument-Rekonstruktion, Liveness-Recompute, PDF-Schlussrechnung,
/// Per-Bestellung-Verfolgung. Alte V1-Marker (kein {Kind}-Wrapper) sind weiter von
/// <see cref="AbschlagsrechnungSnapshotService.TryRead"/> parsebar und werden beim
/// naechsten Edit transparent in V2 migriert.
/// </summary>
public class AbschlagsrechnungSnapshot
{
    /// <summary>Snapshot-Schema-Version (V2 eingeführt mit AbschlagsrechnungPlanComputer als Wahrheitsquelle).</summary>
    public const int VersionMitForderung = 2;

    /// <summary>DocumentsId der Voll-Rechnung, aus der der Abschlag abgeleitet wurde.</summary>
    public long BasisdokumentId { get; set; }

    /// <summary>Abschlagsart: "Einfach" | "Relativ" | "AbsolutAnteilig" | "DirektBrutto".</summary>
    public string Abschlagsart { get; set; } = "Einfach";

    /// <summary>1-basierte Lauf-Nummer des Abschlags innerhalb der Basis-Rechnung.</summary>
    public int AbschlagsNummer { get; set; } = 1;

    /// <summary>Prozentsatz des Basis-Gesamtnettos.</summary>
    public decimal AbschlagsProzent { get; set; }

    /// <summary>Netto-Abschlagsbetrag.</summary>
    public decimal AbschlagsBetrag { get; set; }

    /// <summary>Basis-Gesamtsumme (Netto) zum Zeitpunkt des Snapshots. Dient als Vergleichswert für die Staleness-Anzeige.</summary>
    public decimal GesamtsummeBasis { get; set; }

    /// <summary>Freitext-Leistungsbeschreibung. DirektBrutto nutzt sie für die ZwSumme-Positionsbezeichnung im PDF.</summary>
    public string Leistungsbeschreibung { get; set; } = "";

    // ── Snapshot-Version + Summary-Block ────────────────────────────────────

    /// <summary>Snapshot-Schema-Version. 1 = ohne Summary-Block, 2 = vollständiger Snapshot.</summary>
    public int SnapshotVersion { get; set; } = 1;

    /// <summary>Summen-Block V2 — Bereits abgerechnet (Snapshot-Wert).</summary>
    public decimal BereitsAbgerechnet { get; set; }

    /// <summary>Summen-Block V2 — Kumulierte Zwischensumme (Snapshot-Wert).</summary>
    public decimal KumulierteZwischensumme { get; set; }

    /// <summary>Summen-Block V2 — Aktuell fällig (Snapshot-Wert).</summary>
    public decimal AktuellFaellig { get; set; }

    /// <summary>Summen-Block V2 — Rest-Brutto-Wert nach diesem Abschlag.</summary>
    public decimal RestbetragNachAbschlag { get; set; }

    /// <summary>Summen-Block V2 — UST-Wert in Prozent (z.B. 19).</summary>
    public decimal UstProzent { get; set; }

    /// <summary>Summen-Block V2 — Zahlungsziel in Tagen (0 wenn nicht gesetzt).</summary>
    public int ZahlungszielTage { get; set; }

    // ── Schlussrechnung-Snapshot-Erweiterung ────────────────────────────────
    // Bestandsrechnungen ohne diese Felder werden bei Deserialisierung als
    // Standard-Abschlag gelesen (IstSchlussrechnung=false, Listen=null).
    // Reine Default-Belegung: keine Migration nötig.

    /// <summary>True bei Schlussrechnung (Restforderung aus Σ Abschlägen + Rest).</summary>
    public bool IstSchlussrechnung { get; set; }

    /// <summary>Σ AbschlagsBetrag aller Anrechnungen, für Schlussrechnungs-Finanzzeilen.</summary>
    public decimal SummeAbschlaege { get; set; }

    /// <summary>Brutto-Restbetrag der Schlussrechnung = Gesamtsumme − Σ Abschläge.</summary>
    public decimal SchlussrechnungRestbetrag { get; set; }

    /// <summary>Brutto der in diesem Dokument abzurechnenden Position(en). NULL für V1-Snapshots.</summary>
    public decimal? ForderungBrutto { get; set; }

    /// <summary>Netto der in diesem Dokument abzurechnenden Position(en). NULL für V1-Snapshots.</summary>
    public decimal? ForderungNetto { get; set; }

    /// <summary>UST der in diesem Dokument abzurechnenden Position(en). NULL für V1-Snapshots.</summary>
    public decimal? ForderungUst { get; set; }

    /// <summary>UST-MwSt-Gruppenaufteilung der abzurechnenden Position(en). NULL bei V1-Snapshots.</summary>
    public List<AbschlagsSteuergruppe>? ForderungGruppen { get; set; }

    /// <summary>UST-MwSt-Gruppenaufteilung der Basisrechnung. NULL bei V1-Snapshots.</summary>
    public List<AbschlagsSteuergruppe>? BasisGruppen { get; set; }

    /// <summary>Anzurechnende Vorab-Abschläge samt deren Steuergruppenaufteilung. NULL bei V1-Snapshots und Standard-Abschlägen.</summary>
    public List<AbschlagsAnrechnung>? Anrechnungen { get; set; }
}

/// <summary>
/// UST-Untergruppe innerhalb eines Teil-/Abschlagsrechnungs-Snapshots.
/// Aggregiert die abzurechnenden Positionen (oder den Basisrechnungs-Anteil) nach MwSt-Satz,
/// damit die generierte Abschlags-/Schlussrechnung pro UST-Satz ein eigenes Block-Summary
/// drucken kann — analog zur Vollrechnung in <see cref="DocumentUstSummaryService"/>.
/// </summary>
public class AbschlagsSteuergruppe
{
    /// <summary>UST-Satz in Prozent (z.B. 19).</summary>
    public decimal UstProzent { get; set; }

    /// <summary>UST-Kategorie der Gruppe.</summary>
    public int Kategorie { get; set; }

    /// <summary>Anteil dieser Gruppe am Netto der jeweiligen Bezugsmenge.</summary>
    public decimal Netto { get; set; }

    /// <summary>UST-Betrag dieser Gruppe.</summary>
    public decimal Ust { get; set; }

    /// <summary>Brutto dieser Gruppe (Netto + UST).</summary>
    public decimal Brutto { get; set; }
}

/// <summary>
/// Ein einzelner auf der Schlussrechnung anzurechnender Vorab-Abschlag, inklusive
/// der UST-Aufteilung in die Sub-Gruppen, die zum jeweiligen Zeitpunkt gehandhabt wurden.
/// </summary>
public class AbschlagsAnrechnung
{
    /// <summary>DocumentId des anzurechnenden Abschlags.</summary>
    public int DokumentId { get; set; }

    /// <summary>AbschlagsNummer aus dem Anrechnungs-Snapshot.</summary>
    public int Nr { get; set; }

    /// <summary>Erstellungsdatum des Anrechnungs-Dokuments.</summary>
    public DateTime Datum { get; set; }

    /// <summary>Snapshot-Netto der Anrechnung.</summary>
    public decimal Netto { get; set; }

    /// <summary>Snapshot-UST der Anrechnung.</summary>
    public decimal Ust { get; set; }

    /// <summary>Snapshot-Brutto der Anrechnung.</summary>
    public decimal Brutto { get; set; }

    /// <summary>Bereits erhaltener Betrag der Anrechnung.</summary>
    public decimal Erhalten { get; set; }

    /// <summary>UST-MwSt-Gruppenaufteilung der Anrechnung. NULL bei V1-Anrechnungs-Snapshots.</summary>
    public List<AbschlagsSteuergruppe>? Gruppen { get; set; }
}
