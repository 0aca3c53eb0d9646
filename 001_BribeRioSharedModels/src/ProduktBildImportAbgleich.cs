/*
 * Plans how incoming product images are merged with existing ones, without changing any data. Each
 * incoming image is matched in a fixed order. First comes a positive Id. Then the key that
 * ProduktBildFotoSchluessel.Berechne derives from its BildName is checked against the keys of
 * existing BildName values, and after that against the keys of existing QuellBildName values. Id
 * and BildName hits become updates, a QuellBildName hit is skipped, and anything else is planned
 * as new. The plan also collects the Ids of existing images to keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels;

public static class ProduktBildImportAbgleich
{
    public static ProduktBildAbgleichPlan Plane(IEnumerable<ProduktBild> vorhanden,
                                                IEnumerable<ProduktBild> eingehend)
    {
        var vorhandenListe = (vorhanden ?? Enumerable.Empty<ProduktBild>()).Where(x => x != null).ToList();
        // Incoming images without a BildName are ignored entirely, so they neither create entries
        // nor keep existing images.
        var eingehendListe = (eingehend ?? Enumerable.Empty<ProduktBild>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.BildName)).ToList();

        // Duplicate positive Ids keep the first image; Ids of 0 or below can never be matched
        // directly.
        var nachId = vorhandenListe.Where(x => x.Id > 0).GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());
        var nachFotoName = new Dictionary<string, ProduktBild>(StringComparer.Ordinal);
        var nachQuellFeld = new Dictionary<string, ProduktBild>(StringComparer.Ordinal);
        foreach (var x in vorhandenListe)
        {
            var fotoSchluessel = ProduktBildFotoSchluessel.Berechne(x.BildName);
            // The first image per key wins and empty keys are never stored, so an incoming image
            // whose key is empty falls through to Neu.
            if (fotoSchluessel.Length > 0 && !nachFotoName.ContainsKey(fotoSchluessel))
                nachFotoName[fotoSchluessel] = x;
            var quellSchluessel = ProduktBildFotoSchluessel.Berechne(x.QuellBildName);
            if (quellSchluessel.Length > 0 && !nachQuellFeld.ContainsKey(quellSchluessel))
                nachQuellFeld[quellSchluessel] = x;
        }

        var posten = new List<ProduktBildAbgleichPosten>(eingehendListe.Count);
        var zuBehalten = new HashSet<int>();

        foreach (var e in eingehendListe)
        {
            // The order of checks matters: a direct Id hit wins even if the name would match a
            // different existing image.
            if (e.Id > 0 && nachId.TryGetValue(e.Id, out var direkt))
            {
                zuBehalten.Add(direkt.Id);
                posten.Add(new ProduktBildAbgleichPosten
                {
                    Eingehend = e,
                    Art = ProduktBildAbgleichArt.Aktualisieren,
                    Vorhanden = direkt
                });
                continue;
            }

            var schluessel = ProduktBildFotoSchluessel.Berechne(e.BildName);
            if (nachFotoName.TryGetValue(schluessel, out var fotoTreffer))
            {
                zuBehalten.Add(fotoTreffer.Id);
                posten.Add(new ProduktBildAbgleichPosten
                {
                    Eingehend = e,
                    Art = ProduktBildAbgleichArt.Aktualisieren,
                    Vorhanden = fotoTreffer
                });
                continue;
            }

            // A hit only on QuellBildName keeps the existing image but plans no update for it.
            if (nachQuellFeld.TryGetValue(schluessel, out var quellTreffer))
            {
                zuBehalten.Add(quellTreffer.Id);
                posten.Add(new ProduktBildAbgleichPosten
                {
                    Eingehend = e,
                    Art = ProduktBildAbgleichArt.Ueberspringen,
                    Vorhanden = quellTreffer
                });
                continue;
            }

            posten.Add(new ProduktBildAbgleichPosten
            {
                Eingehend = e,
                Art = ProduktBildAbgleichArt.Neu
            });
        }

        // Second pass: an existing image whose QuellBildName key equals any incoming BildName key
        // is kept even when no entry points to it, for example when that incoming image already
        // matched another record by Id.
        var eingehendeFotoNamen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in eingehendListe)
        {
            var k = ProduktBildFotoSchluessel.Berechne(e.BildName);
            if (k.Length > 0)
                eingehendeFotoNamen.Add(k);
        }
        foreach (var v in vorhandenListe)
        {
            if (v.Id <= 0)
                continue;
            var quellSchluessel = ProduktBildFotoSchluessel.Berechne(v.QuellBildName);
            if (quellSchluessel.Length > 0 && eingehendeFotoNamen.Contains(quellSchluessel))
                zuBehalten.Add(v.Id);
        }

        return new ProduktBildAbgleichPlan
        {
            Posten = posten,
            ZuBehaltendeIds = zuBehalten
        };
    }
}
