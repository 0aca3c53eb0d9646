/*
 * Holds the delivery address of a document and builds it from one of three sources: the customer's
 * own delivery fields, a separate customer delivery address record, or the delivery snapshot
 * stored on an earlier document. The factories accept null input and fall back to empty strings,
 * or to null in the case of AusBeleg. Names that are only system placeholders, as judged by
 * KundeLieferadresse.IstSystemBezeichnung, are kept out of derived addresses where the rules below
 * call for it. Kopie gives an independent instance, so callers can edit it without touching the
 * source.
 */
using System.Xml.Serialization;
using BribeRio.SharedModels.Services;

namespace BribeRio.SharedModels
{
    public sealed class BelegLieferadresse
    {
        public string Name { get; set; } = string.Empty;

        public string Zusatz { get; set; } = string.Empty;

        public string Strasse { get; set; } = string.Empty;

        public string PLZ { get; set; } = string.Empty;

        public string Ort { get; set; } = string.Empty;

        public string Land { get; set; } = string.Empty;

        public string UstIdNr { get; set; } = string.Empty;

        /// <summary>
        /// UstIdNr is not considered, so an address that holds only a VAT id counts as empty.
        /// </summary>
        public bool HatDaten =>
            !string.IsNullOrWhiteSpace(Name) ||
            !string.IsNullOrWhiteSpace(Zusatz) ||
            !string.IsNullOrWhiteSpace(Strasse) ||
            !string.IsNullOrWhiteSpace(PLZ) ||
            !string.IsNullOrWhiteSpace(Ort) ||
            !string.IsNullOrWhiteSpace(Land);

        public BelegLieferadresse Kopie()
        {
            return new BelegLieferadresse
            {
                Name = Name,
                Zusatz = Zusatz,
                Strasse = Strasse,
                PLZ = PLZ,
                Ort = Ort,
                Land = Land,
                UstIdNr = UstIdNr
            };
        }

        /// <summary>
        /// A null customer gives an instance with all fields empty, so HatDaten is false.
        /// </summary>
        public static BelegLieferadresse AusKunde(Kunde kunde)
        {
            return new BelegLieferadresse
            {
                Name = kunde?.LieferName ?? string.Empty,
                Zusatz = kunde?.LieferadresseZusatz ?? string.Empty,
                Strasse = kunde?.LieferadresseStrasse ?? string.Empty,
                PLZ = kunde?.LieferadressePLZ ?? string.Empty,
                Ort = kunde?.LieferadresseOrt ?? string.Empty,
                Land = kunde?.LieferadresseLand ?? string.Empty,
                UstIdNr = kunde?.LieferadresseUstIdNr ?? string.Empty
            };
        }

        public static BelegLieferadresse AusKundenLieferadresse(KundeLieferadresse adresse)
        {
            // Name wins if it has any non-blank text and is taken untrimmed. Otherwise Bezeichnung
            // is used, trimmed, unless it is a system placeholder; otherwise the name is empty.
            // Example: Name blank and Bezeichnung " Lager Nord " gives "Lager Nord".
            string lieferName = !string.IsNullOrWhiteSpace(adresse?.Name)
                ? adresse.Name
                : !string.IsNullOrWhiteSpace(adresse?.Bezeichnung) &&
                  !KundeLieferadresse.IstSystemBezeichnung(adresse.Bezeichnung)
                    ? adresse.Bezeichnung.Trim()
                    : string.Empty;

            return new BelegLieferadresse
            {
                Name = lieferName,
                Zusatz = adresse?.Zusatz ?? string.Empty,
                Strasse = adresse?.Strasse ?? string.Empty,
                PLZ = adresse?.PLZ ?? string.Empty,
                Ort = adresse?.Ort ?? string.Empty,
                Land = adresse?.Land ?? string.Empty,
                UstIdNr = adresse?.UstIdNr ?? string.Empty
            };
        }


        /// <summary>
        /// Vorlage-Liefername fuer ein abgeleitetes Dokument: keine System-Platzhalter,
        /// sondern nur vorhandener eigener Name - bei Spiegelbelegen, unveraenderter Uebernahme
        /// sowie Korrektur oder Storno bleibt der gespeicherte Name unveraendert.
        /// </summary>
        public static string LiefernameFuerUebernahme(string gespeichert, PositionsUebernahmeart uebernahmeart, bool spiegelbeleg)
        {
            // Null becomes empty, so neither the placeholder check nor the caller ever sees null.
            // Example: a placeholder name with Unveraendert is returned as is, while with any
            // other mode and no mirror document it becomes empty.
            string wert = gespeichert ?? string.Empty;
            if (spiegelbeleg || uebernahmeart == PositionsUebernahmeart.Unveraendert ||
                uebernahmeart == PositionsUebernahmeart.KorrekturOderStorno)
            {
                return wert;
            }

            return KundeLieferadresse.IstSystemBezeichnung(wert) ? string.Empty : wert;
        }


        /// <summary>
        /// Aus dem Liefer-Snapshot eines Quelldokuments. Gibt NULL, wenn der Quellbeleg GAR keinen Liefersnapshot
        /// hat - der Aufrufer faellt dann auf die Lieferadresse des Kunden zurueck. Ist als Liefername nur ein
        /// System-Platzhalter hinterlegt, bleibt der Name leer statt den Platzhalter in ein abgeleitetes
        /// Dokument zu kopieren.
        /// </summary>
        public static BelegLieferadresse AusBeleg(Dokument beleg, PositionsUebernahmeart uebernahmeart, bool spiegelbeleg = false)
        {
            if (beleg == null)
            {
                return null;
            }

            // The name is filtered before the snapshot check, so the check below counts the
            // filtered name.
            string lieferName = LiefernameFuerUebernahme(beleg.Liefername, uebernahmeart, spiegelbeleg);

            // This checks the same fields as HatDaten but uses the filtered name. A source
            // document whose only delivery data is a placeholder name therefore counts as having
            // no snapshot and yields null.
            bool hatLiefersnapshot =
                !string.IsNullOrWhiteSpace(beleg.Lieferzusatz) ||
                !string.IsNullOrWhiteSpace(lieferName) ||
                !string.IsNullOrWhiteSpace(beleg.Lieferstrasse) ||
                !string.IsNullOrWhiteSpace(beleg.LieferPlz) ||
                !string.IsNullOrWhiteSpace(beleg.LieferOrt) ||
                !string.IsNullOrWhiteSpace(beleg.LieferLand);

            if (!hatLiefersnapshot)
            {
                return null;
            }

            // The document snapshot supplies no VAT id, so UstIdNr stays empty on this path.
            return new BelegLieferadresse
            {
                Zusatz = beleg.Lieferzusatz ?? string.Empty,
                Name = lieferName,
                Strasse = beleg.Lieferstrasse ?? string.Empty,
                PLZ = beleg.LieferPlz ?? string.Empty,
                Ort = beleg.LieferOrt ?? string.Empty,
                Land = beleg.LieferLand ?? string.Empty
            };
        }
    }
}
