/*
 * Weights for a deal score and its confidence. In each class the parts add up to its Summe of 100
 * (45+35+20 and 35+15+12+10+8+8+6+6), so changing one part without another breaks that sum.
 */
namespace BribeRio.SharedModels.DealScore;

public static class DealScoreConfidenceWeights
{
    public const int Zuordnung = 45;
    public const int Vergleichsbasis = 35;
    public const int Datenlage = 20;
    public const int Summe = 100;
}

public static class DealScoreWeights
{
    public const int PreisVorteil = 35;
    public const int Marge = 15;
    public const int Verkaeuferbewertung = 12;
    public const int Zustand = 10;
    public const int RisikoWoerter = 8;
    public const int Versandkosten = 8;
    public const int Standort = 6;
    public const int Lieferzeit = 6;
    public const int Summe = 100;
}

public enum ReferenzQuelle
{
    Keine,
    Katalog,
    Statistik,
    Relativ
}
