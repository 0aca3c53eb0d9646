using System;
using System.Collections.Generic;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.Lager;

/// <summary>Daten einer neuen Inventur-Kampagne.</summary>
public sealed record InventurKampagnenAnlage(
    string Bezeichnung,
    InventurTyp Typ,
    DateTime Stichtag,
    bool Blindzaehlung,
    string Bemerkung,
    IReadOnlyCollection<int> LagerortIds,
    Guid? VerantwortlichVon = null);

/// <summary>Ergebnis einer Jahresstand-Abfrage: verfügbare Jahre plus die Ansicht
/// des angezeigten Jahres.</summary>
public sealed record InventurJahresAnsicht(
    int Jahr,
    IReadOnlyList<int> Jahre,
    InventurJahresStand Stand,
    bool KampagnenVerfuegbar);

/// <summary>Ergebnis der Lagerort-/Artikelanzahl-Bestimmung im Freigabe-Schritt.</summary>
public sealed record InventurUmfangAuswahl(
    IReadOnlyList<LagerOrt> Lagerorte,
    IReadOnlyDictionary<int, int> ErwartetePositionen);

/// <summary>Ein Lagerort, dessen Freigabe scheitert – inkl. der schon bestehenden,
/// nicht kampagnen-zugeordneten Sitzung, die die Meldung ggf. begründet.</summary>
public sealed record InventurFreigabeFehler(
    int LagerortId,
    string Meldung,
    LagerplatzInventur? UnzugeordneteSitzung = null);

/// <summary>Ergebnis der Mehr-Lagerort-Freigabe: das, was wirklich angelegt wurde, der anhängige
/// Plan, und die Lagerorte, deren Freigabe scheiterte.</summary>
public sealed record InventurFreigabeErgebnis(
    IReadOnlyList<LagerplatzInventur> Angelegt,
    InventurFreigabePlan Plan,
    IReadOnlyList<InventurFreigabeFehler> Fehler);
