/*
 * DATEV export enums for receipt status, posting path, chart-of-accounts state, account kind and
 * debit or credit side, plus a lookup contract for account numbers.
 */
namespace BribeRio.SharedModels.Buchhaltung.Datev;

public enum DatevBelegStatus
{
    Uebernommen,
    Gesperrt,
    Zurueckgehalten,
    BereitsExportiert,
    NachExportGeaendert,
    Ausgenommen
}

public enum DatevBuchungsweg
{
    Keiner,
    Kopf,
    Positionen,
    Zeilenkontierung
}

public enum DatevKontenrahmenZustand
{
    Bestaetigt,
    Offen,
    Widerspruch
}

public enum DatevKontoArt
{
    Ungueltig,
    Sachkonto,
    Personenkonto
}

public enum DatevSollHaben
{
    Soll,
    Haben
}

/// <summary>
/// Exposes the requested year and the catalog year separately, so a caller can compare the two.
/// </summary>
public interface IDatevKontenNachschlag
{
    int GewuenschtesJahr { get; }
    int KatalogJahr { get; }
    DatevKontoInfo Finde(string grundnummer);
}
