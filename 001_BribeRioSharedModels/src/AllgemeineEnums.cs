/*
 * Small shared enums for category assignment source, AI confidence, dunning status, product image
 * sync action and scan kind, all numbered from 0.
 */
namespace BribeRio.SharedModels;

public enum KategorieZuordnungsQuelle
{
    Manuell = 0,
    KiVorschlag = 1
}

public enum KiConfidence
{
    SicherErkannt = 0,
    Wahrscheinlich = 1,
    Unsicher = 2
}

public enum MahnStatus
{
    Offen = 0,
    Bezahlt = 1,
    Storniert = 2
}

public enum ProduktBildAbgleichArt
{
    Neu = 0,
    Aktualisieren = 1,
    Ueberspringen = 2
}

public enum ScanArt
{
    Unbekannt = 0,
    Arbeitsgang = 1,
    Bericht = 2
}
