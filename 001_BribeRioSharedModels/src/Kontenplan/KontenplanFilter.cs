/*
 * Account kind, selection filter and account type enums whose values do not align, e.g. Kontoart
 * Debitor is 1, but Auswahl Debitoren is 2 and Kontotyp Debitor is 6.
 */
namespace BribeRio.SharedModels.Kontenplan;

public enum KontenplanKontoart
{
    Sachkonto = 0,
    Debitor = 1,
    Kreditor = 2
}

public enum KontenplanAuswahl
{
    Alle = 0,
    Sachkonten = 1,
    Debitoren = 2,
    Kreditoren = 3
}

public enum KontenplanKontotyp
{
    Aktiv = 0,
    Passiv = 1,
    Aufwand = 2,
    Ertrag = 3,
    Ergebnisverwendung = 4,
    Vortrag = 5,
    Debitor = 6,
    Kreditor = 7
}
