/*
 * Produces per-report copies of the register assets and, for each asset linked to a source
 * document, takes over the yearly usage values from that document. Usage values are only taken
 * over when exactly one matching, non-cancelled document exists and only one register asset points
 * to it. Both JSON blocks must parse, land assets must keep their checked cost basis, and
 * everything except the yearly list must match. Any failure replaces the copy's tax JSON with an
 * error marker and records a message. The stored register assets themselves are not modified here.
 */
using System.Text.Json;
using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Übernimmt Jahresnutzungen aus Belegen in Kopien der Registeranlagen. Anlagendaten,
/// deren Erwerbsentscheidung vom Beleg abweicht, werden gesperrt statt überschrieben.
/// </summary>
public static class AnlageSteuerdatenQuelle
{
    public static AnlageSteuerdatenQuellenErgebnis Aktualisieren(IEnumerable<Anlagegut> anlagen,
        IEnumerable<BelegModel> belege)
    {
        var ergebnis = new AnlageSteuerdatenQuellenErgebnis();
        // Documents are grouped by company and id; a group holding more than one document later
        // fails the single-document check.
        var quellen = (belege ?? []).Where(b => b is not null).GroupBy(b => (b.FirmaId, b.Id))
            .ToDictionary(g => g.Key, g => g.ToList());
        var originale = (anlagen ?? []).Where(a => a is not null).ToArray();
        // A document counts as a multiple source only if it is linked to more than one register
        // asset and tax data exists on one of those assets or on the document. Purely legacy links
        // without any tax data pass through.
        var mehrfachQuellen = originale.Where(a => a.QuellBelegId > 0)
            .GroupBy(a => (a.FirmaId, QuellBelegId: a.QuellBelegId!.Value))
            .Where(g => g.Count() > 1 && (g.Any(a => a.AnlageSteuerdatenJson is not null)
                || (quellen.TryGetValue(g.Key, out var klassischeQuellen)
                && klassischeQuellen.Any(b => b.AnlageSteuerdatenJson is not null))))
            .Select(g => g.Key).ToHashSet();

        foreach (var suchkopie in originale)
        {
            if (suchkopie is null) continue;
            // Die EÜR arbeitet mit einer Kopie; der gespeicherte Registerstamm bleibt unverändert.
            var gut = suchkopie.Kopie();
            // The copy is added before validation, so an asset that fails a check still appears in
            // the result, carrying the error JSON.
            ergebnis.Anlagen.Add(gut);
            // Overwrites the copy's JSON with a SchemaVersion 0 marker, so later parsing of this
            // asset fails instead of using stale data.
            void Fehler(string grund)
            {
                var text = $"Anlage {gut.Id} ({gut.Bezeichnung}): {grund}";
                ergebnis.Fehler.Add(text);
                gut.AnlageSteuerdatenJson = JsonSerializer.Serialize(new { SchemaVersion = 0, Nachweis = text });
            }

            // Assets without a source document only have their manually documented JSON validated;
            // no yearly values are merged for them.
            if (gut.QuellBelegId is not > 0)
            {
                if (gut.AnlageSteuerdatenJson is not null)
                {
                    var registerpruefung = AnlageSteuerdatenRegeln.Parse(gut.AnlageSteuerdatenJson);
                    if (!registerpruefung.IstBerechenbar)
                        Fehler(registerpruefung.Fehler ?? "Die manuell dokumentierte Anlagenzuordnung ist ungültig.");
                    else if (PruefeGrundstuecksbasis(gut, registerpruefung.Daten!) is { } registerBasisFehler)
                        Fehler(registerBasisFehler);
                }
                continue;
            }
            if (mehrfachQuellen.Contains((gut.FirmaId, gut.QuellBelegId.Value)))
            { Fehler("Der Erwerbsbeleg ist mit mehreren Registeranlagen verknüpft. Seine neuen Jahresnutzungswerte besitzen keinen eindeutigen Anlagenschlüssel und dürfen nicht mehrfach übernommen werden. Die Erwerbs- und Nutzungsnachweise müssen den einzelnen Anlagen eindeutig zugeordnet werden."); continue; }
            quellen.TryGetValue((gut.FirmaId, gut.QuellBelegId.Value), out var belegeZurAnlage);
            // When neither the asset nor any of its documents carries tax data, the copy is left
            // untouched and no error is raised.
            if (gut.AnlageSteuerdatenJson is null)
            {
                if (belegeZurAnlage is null) continue;
                if (belegeZurAnlage.All(b => b.AnlageSteuerdatenJson is null)) continue;
            }
            // This also catches a missing document when only the register side has tax data.
            if (belegeZurAnlage is not { Count: 1 })
            { Fehler("Der zugehörige Erwerbsbeleg fehlt oder ist mehrdeutig. Jahresnutzungen wurden nicht übernommen."); continue; }
            var beleg = belegeZurAnlage[0];
            if (beleg.IstStorniert)
            { Fehler("Der zugehörige Erwerbsbeleg ist storniert. Bitte die Anlagenzuordnung prüfen."); continue; }

            var registerErgebnis = AnlageSteuerdatenRegeln.Parse(gut.AnlageSteuerdatenJson);
            var belegErgebnis = AnlageSteuerdatenRegeln.Parse(beleg.AnlageSteuerdatenJson);
            // The document's parse error takes precedence in the message when both sides fail.
            if (!registerErgebnis.IstBerechenbar || !belegErgebnis.IstBerechenbar)
            { Fehler("Die Anlagenzuordnung fehlt oder ist ungültig. Beleg und Register bewusst abgleichen; " + (belegErgebnis.Fehler ?? registerErgebnis.Fehler)); continue; }
            if (PruefeGrundstuecksbasis(gut, registerErgebnis.Daten!) is { } basisFehler)
            { Fehler(basisFehler); continue; }
            if (!GleicheErwerbsentscheidung(registerErgebnis.Daten!, belegErgebnis.Daten!))
            { Fehler("Die Erwerbsentscheidung im Beleg weicht vom bestätigten Anlagenregister ab. Bitte den Registerstand bewusst neu prüfen; die Anschaffungskosten wurden nicht automatisch geändert."); continue; }
            if (AnlageSteuerdatenRegeln.PruefeBelegquoten(belegErgebnis.Daten!,
                    beleg.BetrieblicherAnteilProzent, beleg.VorsteuerAbzugBetrieblichProzent) is { } quotenFehler)
            { Fehler(quotenFehler); continue; }

            // Only Jahre is replaced; all other fields stay exactly as confirmed in the register.
            registerErgebnis.Daten!.Jahre = belegErgebnis.Daten!.Jahre;
            // The merged data is written only to the copy's JSON.
            gut.AnlageSteuerdatenJson = JsonSerializer.Serialize(registerErgebnis.Daten);
        }
        return ergebnis;
    }

    /// <summary>
    /// Equality means identical JSON apart from Jahre, so even a changed Nachweis text or
    /// Zuordnungsdatum counts as a different decision.
    /// </summary>
    public static bool GleicheErwerbsentscheidung(AnlageSteuerdaten links, AnlageSteuerdaten rechts)
        => Erwerb(links) == Erwerb(rechts);

    /// <summary>
    /// Returns null when the check passes and an error text otherwise. For land, a gross value of
    /// 119000 and a net value of 100000 require Bemessungsgrundlage 119000, AnschaffungskostenNetto
    /// 100000 and NichtAbziehbareUst 19000.
    /// </summary>
    private static string? PruefeGrundstuecksbasis(Anlagegut gut, AnlageSteuerdaten daten)
    {
        // All other asset kinds pass without any check. With nullable comparisons, two null values
        // count as equal.
        if (daten.Gueterart is not AnlageGueterart.Grundstueck
            || (daten.GepruefteAnschaffungskosten == gut.Bemessungsgrundlage
            && daten.GepruefteAnschaffungskostenNetto == gut.AnschaffungskostenNetto
            && daten.GepruefteAnschaffungskosten - daten.GepruefteAnschaffungskostenNetto
                == gut.NichtAbziehbareUst))
            return null;
        return "Die Registerbasis des Grundstücksteils stimmt nicht mit den ausdrücklich geprüften "
            + "Nettoanschaffungskosten und nicht abziehbaren Steuern überein. Erwerbsbeleg und Register "
            + "neu abgleichen.";
    }

    private static string Erwerb(AnlageSteuerdaten daten)
    {
        // With default serializer options, property names match the C# names, so removing the
        // property by nameof finds Jahre. Properties come out in declaration order, so the two
        // strings can be compared directly.
        var objekt = JsonSerializer.SerializeToNode(daten)!.AsObject();
        objekt.Remove(nameof(AnlageSteuerdaten.Jahre));
        return objekt.ToJsonString();
    }
}
