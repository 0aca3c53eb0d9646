using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Reklamationen;

/// <summary>
/// Filter der Fallübersicht. Wie bei Angebot und Rechnung ohne Liste, DateTime.Now und
/// Datenbankgriff: die Auswahl erhält die Serverschicht.
/// </summary>
public sealed class FallFilter
{
    /// <summary>
    /// Rückgabe, Reklamation oder beide.
    /// </summary>
    public ReklamationRichtung? Richtung { get; init; }

    /// <summary>
    /// Nur Fälle, die noch nicht beendet sind.
    /// </summary>
    public bool NurOffene { get; init; }

    /// <summary>
    /// Nur die Fälle eines Lieferanten oder Kunden.
    /// </summary>
    public int? LieferantId { get; init; }

    /// <summary>
    /// Nur die Fälle zu einer Bestellung.
    /// </summary>
    public int? EinkaufBestellungId { get; init; }

    /// <summary>
    /// Nur die Fälle zu einem Wareneingang.
    /// </summary>
    public int? EingangsvorgangId { get; init; }

    /// <summary>
    /// Höchstzahl der Fälle.
    /// </summary>
    public int MaxAnzahl { get; init; }
}

/// <summary>
/// Die Daten, aus denen ein neuer Fall entsteht: die Kopfangaben und die Positionen,
/// und die Nummernkreis-Kennung.
/// </summary>
public sealed class FallAnlageRequest
{
    /// <summary>
    /// Gegen wen der Fall sich richtet.
    /// </summary>
    public ReklamationRichtung Richtung { get; init; } = ReklamationRichtung.GegenLieferant;

    /// <summary>
    /// Der Lieferant, bei einer Lieferantenreklamation.
    /// </summary>
    public int? LieferantId { get; init; }

    /// <summary>
    /// Der Ansprechpartner; muss zum Lieferanten gehören.
    /// </summary>
    public int? LieferantKontaktId { get; init; }

    /// <summary>
    /// Der Kunde, bei einer Rückgabe.
    /// </summary>
    public int? KundeId { get; init; }

    /// <summary>
    /// Die Bestellung, auf die der Fall sich bezieht; die Rückgabe braucht sie,
    /// weil Kontierung und Lager über sie hängen.
    /// </summary>
    public int? EinkaufBestellungId { get; init; }

    /// <summary>
    /// Der Wareneingang, aus dem der Fall entsteht.
    /// </summary>
    public int? EingangsvorgangId { get; init; }

    /// <summary>
    /// Die Art des Mangels.
    /// </summary>
    public ReklamationsArt Art { get; init; } = ReklamationsArt.SonstigerMangel;

    /// <summary>
    /// Die Priorität des Falls.
    /// </summary>
    public ReklamationPrioritaet Prioritaet { get; init; } = ReklamationPrioritaet.Normal;

    /// <summary>
    /// Der Mangel in den eigenen Worten.
    /// </summary>
    public string Mangelbeschreibung { get; init; } = "";

    /// <summary>
    /// Für wen der Fall angelegt wird.
    /// </summary>
    public int? VerantwortlicherMitarbeiterId { get; init; }

    /// <summary>
    /// Die benannten Positionen.
    /// </summary>
    public IReadOnlyList<FallPositionRequest> Positionen { get; init; } = [];

    /// <summary>
    /// Der erfassende Bediener, in den Erfassungsangaben.
    /// </summary>
    public string ErstelltVonName { get; init; } = "";

    /// <summary>
    /// Kennung der Anlage für die Nummernkreisquittung; ohne Angabe eine neue.
    /// </summary>
    public Guid RequestId { get; init; } = Guid.NewGuid();
}

/// <summary>
/// Eine Position beim Anlegen. Die Menge bleibt zwischen null und der gelieferten Menge des
/// Herkunftsvorgangs.
/// </summary>
public sealed class FallPositionRequest
{
    /// <summary>
    /// Die bezeichnete Wareneingangskopf-Position.
    /// </summary>
    public int? EingangspositionId { get; init; }

    /// <summary>
    /// Die genannte Einkaufsposition.
    /// </summary>
    public int? EinkaufPositionId { get; init; }

    /// <summary>
    /// Das Produkt.
    /// </summary>
    public int? ProduktId { get; init; }

    /// <summary>
    /// Die genannte Bezeichnung.
    /// </summary>
    public string Bezeichnung { get; init; } = "";

    /// <summary>
    /// Die gelieferte Menge des Herkunftsvorgangs, als Obergrenze mitgegeben.
    /// </summary>
    public decimal GelieferteMenge { get; init; }

    /// <summary>
    /// Die reklamierte Menge.
    /// </summary>
    public decimal ReklamierteMenge { get; init; }

    /// <summary>
    /// Die Seriennummer des einzelnen Geräts.
    /// </summary>
    public string Seriennummer { get; init; } = "";

    /// <summary>
    /// Der Mangel zu dieser Position.
    /// </summary>
    public string MangelText { get; init; } = "";
}

/// <summary>
/// Ein Fall mit allem, was zur Anzeige gehört.
/// </summary>
public sealed class FallAggregat
{
    /// <summary>
    /// Der Fallkopf.
    /// </summary>
    public required Reklamation Kopf { get; init; }

    /// <summary>
    /// Die Positionen in Reihenfolge.
    /// </summary>
    public IReadOnlyList<ReklamationPosition> Positionen { get; init; } = [];

    /// <summary>
    /// Der Verlauf der Kontakte.
    /// </summary>
    public IReadOnlyList<ReklamationKontakt> Kontakte { get; init; } = [];

    /// <summary>
    /// Die Belege am Vorgang.
    /// </summary>
    public IReadOnlyList<ReklamationAnhang> Anhaenge { get; init; } = [];
}

/// <summary>
/// Jemand hat den Fall inzwischen geändert. Die Oberfläche zeigt, ladet neu und lässt die
/// Eingabe stehen.
/// </summary>
public sealed class FallConcurrencyException : Exception
{
    /// <summary>
    /// Zwischen dem ersten Lesen und dem Schreiben hat jemand anderes gespeichert.
    /// </summary>
    public FallConcurrencyException(string nachricht) : base(nachricht) { }

    /// <summary>
    /// Konvertiert eine Datenbankunstimmigkeit in diesen Ausnahmetyp, der Aufrufer prüft auf ihn.
    /// </summary>
    public FallConcurrencyException(string nachricht, Exception inner) : base(nachricht, inner) { }
}
