namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Methode zum Buchen von "Sonstige"-Artikeln
/// </summary>
public enum SonstigesMethode
{
    /// <summary>
    /// Mengenminderung - Einfach die Menge reduzieren (z.B. 10 benötigt, auf Lager sind 100 → 10 Einheiten bleiben)
    /// </summary>
    Mengenminderung = 0,

    /// <summary>
    /// Freie Eingabe - Manuelle Eingabe aller Lagerwerte (Menge, Wareneinsatz, Full Value)
    /// </summary>
    FreieEingabe = 1
}
