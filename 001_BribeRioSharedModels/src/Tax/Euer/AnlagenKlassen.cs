namespace BribeRio.SharedModels.Tax.Euer;

public static class AnlagenKlassen
{
    /// <summary>
    /// Ob das Gut als Fahrzeug zählt: Abschreibung als Elektrofahrzeug,
    /// Steuerdaten mit Güterart Kfz oder ein Eintrag im AfA-Tabellen-Abschnitt 4.
    /// </summary>
    public static bool IstFahrzeug(Anlagegut? gut)
    {
        if (gut is null)
            return false;
        if (gut.Methode == AfaMethode.Elektrofahrzeug)
            return true;
        // Anlageobjekte bestimmen die Gutsart aus ihren Steuerdaten, nicht aus
        // der sprachlichen Kategorie: ein Leasing-Pkw bleibt ein Kfz.
        if (!string.IsNullOrWhiteSpace(gut.AnlageSteuerdatenJson))
        {
            var pruef = AnlageSteuerdatenRegeln.Parse(gut.AnlageSteuerdatenJson);
            // Tax data that cannot be parsed or calculated does not settle the question, and the
            // table category decides instead.
            if (pruef is { IstBerechenbar: true, Daten: { } daten })
                return daten.Gueterart == AnlageGueterart.Kfz;
        }
        var eintrag = AfaTabelle.Eintrag(gut.Kategorie);
        // A category missing from the table never counts as a vehicle.
        return eintrag is not null && AfaTabelle.Abschnitt(eintrag) == "4";
    }
}
