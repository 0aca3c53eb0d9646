/*
 * Inventory enums, all implicitly numbered from 0: finding kinds, permissions, workflow steps,
 * stock operations and a location's count state.
 */
namespace BribeRio.SharedModels.Lager.Inventur;

public enum InventurBefundArt
{
    OffeneBewegung,
    DoppelteKennung,
    FehlendeEinheit,
    NichtUnterstuetzteArt
}

public enum InventurRecht
{
    Starten,
    Pruefen,
    Abschliessen,
    Stornieren
}

/// <summary>
/// Unlike InventurRecht, the steps add Zaehlen, ZurPruefungGeben and Zurueckweisen.
/// </summary>
public enum InventurSchritt
{
    Starten,
    Zaehlen,
    ZurPruefungGeben,
    Zurueckweisen,
    Abschliessen,
    Stornieren
}

public enum LagerVorgang
{
    Einbuchen,
    Ausbuchen,
    Umbuchen,
    BestandKorrigieren,
    Archivieren,
    Loeschen
}

public enum LagerplatzInventurLage
{
    NieGezaehlt,
    Gezaehlt,
    Faellig,
    Laeuft
}
