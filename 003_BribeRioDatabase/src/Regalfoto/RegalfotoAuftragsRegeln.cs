using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Regalfoto;

namespace BribeRio.Database.Regalfoto
{
    /// <summary>
    /// Fachregeln des Regal/Lagerplatz-Speicherauftrags. Rein und ohne Supabase/UI
    /// testbar; sämtliche Validierung läuft vor jedem Schreiben.
    /// </summary>
    public static class RegalfotoAuftragsRegeln
    {
        /// <summary>Minimale Kantenlänge eines Rechtecks in Relativkoordinaten.</summary>
        public const double MinKante = 0.005;

        /// <summary>Gleitkomma-Toleranz je Seite.</summary>
        public const double Toleranz = 1e-9;

        /// <summary>Maximale Länge je Textfeld.</summary>
        public const int MaxTextLaenge = 200;

        /// <summary>
        /// Prüft ein Rechteck in Relativkoordinaten. Nicht endliche Werte sind unzulässig
        /// (Toleranz 0,000000001, Kante genau 0,005, ganze Zahl 1 als double zulässig).
        /// </summary>
        public static bool KoordinatenGueltig(double x, double y, double breite, double hoehe)
        {
            // The tolerance admits tiny float overshoot. For example, x 0.995 with width 0.005
            // gives a sum of 1.0 and passes. A width of 0.004999999999 also passes, and x down to
            // -1e-9 is accepted.
            return double.IsFinite(x)
                && double.IsFinite(y)
                && double.IsFinite(breite)
                && double.IsFinite(hoehe)
                && breite >= MinKante - Toleranz
                && hoehe >= MinKante - Toleranz
                && x >= -Toleranz
                && y >= -Toleranz
                && x + breite <= 1 + Toleranz
                && y + hoehe <= 1 + Toleranz;
        }

        /// <summary>Kleiner negativer Gleitkommafehler wird auf null begrenzt.</summary>
        public static double AufNullBegrenzt(double wert) => wert < 0 ? 0 : wert;

        /// <summary>Name-Normalisierung: trim; leer oder null ergibt ein leeres Ergebnis.</summary>
        public static string NormalisierterName(string? name)
        {
            return (name ?? string.Empty).Trim();
        }

        /// <summary>Eltern-Schlüssel: null und 0 sind gleichwertige Wurzeln.</summary>
        public static int ElternSchluessel(int? parentLagerortId)
        {
            // Negative ids also map to root 0, just like null and 0.
            return parentLagerortId is { } id && id > 0 ? id : 0;
        }

        /// <summary>SHA-256 in Hex, genau 64 Zeichen, in Kleinbuchstaben.</summary>
        public static string Sha256Hex(byte[] daten)
        {
            // ToHexString returns uppercase, so the result is lowered to give the documented
            // format.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(daten))
                          .ToLowerInvariant();
        }

        /// <summary>
        /// Sortierung der Kandidatenliste: Regal, danach Titel, danach Id, alle
        /// aufsteigend. Vergleich ohne Groß-/Kleinschreibung nach der aktuellen Kultur.
        /// </summary>
        public static List<LagerFoto> SortiereFotos(IEnumerable<LagerFoto> fotos)
        {
            // A null Regal or Titel sorts as the empty string, so it comes first. Id is the final
            // tie-breaker, which keeps equal entries in a stable order.
            return fotos
                .OrderBy(f => f.Regal ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(f => f.Titel ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(f => f.Id)
                .ToList();
        }

        /// <summary>
        /// Eingabeprüfung eines Anlegeauftrags, vollständig vor jedem Schreiben. Eine
        /// leere VorgangId ist unzulässig. Rückgabe null bei gültiger Eingabe, sonst ein
        /// deutscher Grund. Die Prüfung ist rein, damit sie ohne Supabase und ohne UI
        /// testbar bleibt.
        /// </summary>
        public static string? PruefeEingabe(RegalfotoSpeicherauftrag auftrag)
        {
            if (auftrag == null) return "Auftrag fehlt";
            if (auftrag.VorgangId == Guid.Empty) return "VorgangId fehlt";
            if (auftrag.FotoId is { } fotoId && fotoId <= 0) return "FotoId ungueltig";
            if ((auftrag.Titel ?? string.Empty).Length > MaxTextLaenge
                || (auftrag.Regal ?? string.Empty).Length > MaxTextLaenge
                || (auftrag.Gebaeude ?? string.Empty).Length > MaxTextLaenge)
                return "Text zu lang";

            // Mit Bild werden Länge, Maße und eine angegebene Prüfsumme geprüft; ohne Bild
            // ist keine Vorschau zulässig.
            if (auftrag.Bild != null)
            {
                if (auftrag.Bild.Length == 0) return "Bild leer";
                if (auftrag.BildBreite <= 0 || auftrag.BildHoehe <= 0) return "Bildmasse ungueltig";
                // The trimmed checksum is compared ignoring case, so uppercase hex is accepted as
                // well.
                if (!string.IsNullOrWhiteSpace(auftrag.InhaltSha256)
                    && !string.Equals(auftrag.InhaltSha256.Trim(), Sha256Hex(auftrag.Bild), StringComparison.OrdinalIgnoreCase))
                    return "Pruefsumme passt nicht";
            }
            else if (auftrag.Vorschau != null)
            {
                return "Vorschau ohne Bild";
            }

            // A new photo (FotoId null) needs an image. With an existing FotoId and no image, only
            // the preview was checked above.
            if (auftrag.FotoId == null && auftrag.Bild == null)
                return "Bild fehlt";

            // Schlüssel innerhalb des Auftrags muss eindeutig sein.
            var schluessel = new HashSet<string>(StringComparer.Ordinal);
            foreach (var eingabe in auftrag.NeueLagerorte ?? new List<RegalfotoNeuerLagerort>())
            {
                if (eingabe == null || string.IsNullOrWhiteSpace(eingabe.Schluessel))
                    return "Schluessel fehlt";
                // Keys are compared ordinally and untrimmed, so "a" and "A" are two keys. Marker
                // lookups must therefore match the key exactly.
                if (!schluessel.Add(eingabe.Schluessel))
                    return "Schluessel doppelt";
                // A name consisting only of spaces counts as missing. This check also guarantees
                // Ort is not null for the later methods.
                if (eingabe.Ort == null || NormalisierterName(eingabe.Ort.Name).Length == 0)
                    return "Name fehlt";
            }

            foreach (var markierung in auftrag.Markierungen ?? new List<RegalfotoMarkierungEingabe>())
            {
                // A null marker is rejected with the same reason as an ambiguous target.
                if (markierung == null)
                    return "Markierung ohne eindeutiges Ziel";

                // Genau ein Ziel, vorhandener Lagerort oder neuer Schlüssel aus diesem Auftrag.
                bool hatId = markierung.LagerortId is { } id && id > 0;
                bool hatSchluessel = !string.IsNullOrWhiteSpace(markierung.NeuerLagerortSchluessel);
                // Equal flags mean the target is ambiguous: either both an id and a key are set,
                // or neither is.
                if (hatId == hatSchluessel)
                    return "Markierung ohne eindeutiges Ziel";
                if (hatSchluessel
                    && !schluessel.Contains(markierung.NeuerLagerortSchluessel!))
                    return "Schluessel unbekannt";

                if (!KoordinatenGueltig(markierung.XRel, markierung.YRel,
                    markierung.BreiteRel, markierung.HoeheRel))
                    return "Koordinaten ungueltig";
            }

            return null;
        }

        /// <summary>
        /// Ergänzt die neuen Lagerorte eines Anlegeauftrags: fehlende technische
        /// Kennung wird erzeugt, ein leerer QRCode entspricht der technischen Kennung,
        /// Eltern-Id 0 oder kleiner wird zu null, fehlende Historie wird als Anlage ergänzt.
        /// </summary>
        public static void ErgaenzeNeueLagerorte(RegalfotoSpeicherauftrag auftrag)
        {
            // PruefeEingabe must have passed first, because Ort is dereferenced here without a
            // null check.
            foreach (var eingabe in auftrag.NeueLagerorte ?? new List<RegalfotoNeuerLagerort>())
            {
                var ort = eingabe.Ort;
                if (string.IsNullOrWhiteSpace(ort.TechnischeId))
                    ort.TechnischeId = LagerOrt.GenerateTechnischeId();
                // This must run after TechnischeId is filled in, otherwise the QRCode would copy
                // an empty id.
                if (string.IsNullOrWhiteSpace(ort.QRCode))
                    ort.QRCode = ort.TechnischeId;
                // Non-positive ids become null here, which matches how ElternSchluessel treats
                // them as root.
                if (ort.ParentLagerortId is { } parentId && parentId <= 0)
                    ort.ParentLagerortId = null;
                // An existing history entry is kept; only a missing one gets the Anlage action.
                eingabe.Historie ??= new LagerplatzHistorie
                {
                    Aktion = LagerplatzHistorieAktion.Angelegt
                };
            }
        }

        /// <summary>
        /// Alle vom Auftrag referenzierten wirksamen Lagerort-Ids, sortiert:
        /// bestehendes Lager, Elternorte neuer Lagerorte, vorhandene Markierungsziele.
        /// </summary>
        public static List<int> ReferenzierteLagerorte(RegalfotoSpeicherauftrag auftrag)
        {
            var ids = new HashSet<int>();
            if (auftrag.LagerId is { } lagerId && lagerId > 0) ids.Add(lagerId);
            foreach (var eingabe in auftrag.NeueLagerorte ?? new List<RegalfotoNeuerLagerort>())
            {
                if (eingabe.Ort.ParentLagerortId is { } parentId && parentId > 0)
                    ids.Add(parentId);
            }
            foreach (var markierung in auftrag.Markierungen ?? new List<RegalfotoMarkierungEingabe>())
            {
                if (markierung.LagerortId is { } ortId && ortId > 0) ids.Add(ortId);
            }
            // The set removes repeats. For example, LagerId 7, a parent id 7 and a marker target 3
            // give [3, 7].
            return ids.OrderBy(i => i).ToList();
        }

        /// <summary>
        /// Doubletten: gleicher Eltern-Schlüssel und gleicher normalisierter Name, ohne
        /// Stelle, Zeile und Ebene. Das Ergebnis bleibt in Reihenfolge der Eingabe.
        /// </summary>
        public static List<string> Dubletten(
            IReadOnlyList<RegalfotoNeuerLagerort> neue,
            IEnumerable<(string Name, int? ParentId)> vorhandene)
        {
            // A null list of existing entries counts as empty; the list of new entries is not
            // null-checked.
            var vorhandeneSchluessel = new HashSet<(int Eltern, string Name)>(
                (vorhandene ?? Enumerable.Empty<(string Name, int? ParentId)>())
                    .Select(v => (ElternSchluessel(v.ParentId), NormalisierterName(v.Name).ToUpperInvariant())));

            // Innerhalb des Auftrags: zwei Plätze mit gleichem Namen unter demselben
            // Elternort gelten ebenfalls als Doublette.
            var innerhalb = new HashSet<(int Eltern, string Name)>(
                neue.GroupBy(n => (ElternSchluessel(n.Ort.ParentLagerortId),
                                   NormalisierterName(n.Ort.Name).ToUpperInvariant()))
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key));

            var doubletten = new List<string>();
            // Reports are deduplicated by name alone, ignoring case and parent. A name that is
            // duplicated under two different parents is listed once, in the spelling first seen.
            var gemeldet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in neue)
            {
                var name = NormalisierterName(n.Ort.Name);
                var schluessel = (ElternSchluessel(n.Ort.ParentLagerortId), name.ToUpperInvariant());
                // The && short-circuits, so a name is entered in gemeldet only when it really is a
                // duplicate. A non-duplicate never blocks a later report of the same spelling.
                if ((innerhalb.Contains(schluessel) || vorhandeneSchluessel.Contains(schluessel))
                    && gemeldet.Add(name))
                {
                    doubletten.Add(name);
                }
            }
            return doubletten;
        }
    }
}
