namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>Art eines Befunds, der die Inventur aufhält.</summary>
public enum InventurBefundArt
{
    OffeneBewegung,
    DoppelteKennung,
    FehlendeEinheit,
    NichtUnterstuetzteArt,
}

/// <summary>Ein Vorgang am Lagerbestand.</summary>
public enum LagerVorgang
{
    Einbuchen,
    Ausbuchen,
    Umbuchen,
    BestandKorrigieren,
    Archivieren,
    Loeschen,
}

/// <summary>Inventurlage eines Lagerplatzes.</summary>
public enum LagerplatzInventurLage
{
    /// <summary>
    /// NieGezaehlt is the default, so a place with no state set reads as never counted.
    /// </summary>
    NieGezaehlt,
    Gezaehlt,
    Faellig,
    Laeuft,
}
