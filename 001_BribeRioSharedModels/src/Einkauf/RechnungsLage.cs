namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Sichtbarer Zustand zur Rechnung eines bestellten Artikels.
///
/// Der Wert wird aus der Bestellposition und dem in der Rechnung erfassten Material abgeleitet.
/// Die tiefergehende Belegzuordnung bleibt getrennt, damit Lager und Rechnungsbuchhaltung
/// weiterhin eigene fachliche Regeln behalten.
/// </summary>
public enum RechnungsLage
{
    /// <summary>
    /// Zero is the default of an uninitialised field, so an unset value reads as Unbekannt rather
    /// than as any real invoice state.
    /// </summary>
    Unbekannt = 0,

    /// <summary>Die Bestellung ist offen; eine Erwartung ist noch nicht vorhanden.</summary>
    Offen = 1,

    /// <summary>Material ist erwartet, aber noch nicht im ERP hinterlegt.</summary>
    Folgt = 2,

    /// <summary>Material war oder ist im Wareneingang gebucht, aber noch nicht rechnerisch erklärt.</summary>
    Fehlt = 3,

    /// <summary>Rechnung ist im ERP vorhanden, aber noch nicht hinreichend eingebucht.</summary>
    Hinterlegt = 4,

    /// <summary>Ein Teil der verrechenbaren Menge ist in der Rechnung gebucht.</summary>
    TeilweiseGebucht = 5,

    /// <summary>Die verrechenbare Menge ist gebucht.</summary>
    Gebucht = 6,

    /// <summary>Die Bestellposition ist abgerechnet oder nicht rechnungsrelevant.</summary>
    NichtErforderlich = 7,

    /// <summary>Eine Rechnung ist erfasst, aber nicht eindeutig mit einer Bestellposition verknüpft.</summary>
    BelegOhneNummer = 8,
}
