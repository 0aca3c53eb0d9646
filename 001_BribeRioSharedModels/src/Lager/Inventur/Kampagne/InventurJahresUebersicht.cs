using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Lager.Inventur;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Jahresuebersicht der Inventuren, rein lesend, als inventurlogik.sql-Spiegel,
    /// damit sie sich offline und ohne Supabase pruefen laesst.
    ///
    /// Hier nur das Was: das Jahr einer
    /// Zaehlung ist ihr Stichtag, weil er frei gewaehlt werden kann und steuert,
    /// wann die Bestandsabfrage gestellt wird. Die frueher verwendete
    /// Qualifikationsjahreskolumne wird mit dem Jahr bewusst NICHT geerbt.
    /// </summary>
    public static class InventurJahresUebersicht
    {
        /// <summary>
        /// Das Jahr einer Einzelzaehlung, das nach dem Stichtag.
        /// </summary>
        public static int JahrVon(LagerplatzInventur sitzung)
            => (sitzung.Stichtag ?? sitzung.GestartetAm).Year;

        /// <summary>
        /// Die angebotenen Jahre, absteigend, ohne Duplikate und ohne die unsinnigen.
        /// Das aktuelle Jahr ist immer dabei, auch wenn dafuer noch nichts anliegt.
        /// </summary>
        public static IReadOnlyList<int> Jahre(IEnumerable<int> jahreMitDaten, int aktuellesJahr)
            => (jahreMitDaten ?? Enumerable.Empty<int>())
                .Append(aktuellesJahr)
                .Where(j => j > 1900)
                .Distinct()
                .OrderByDescending(j => j)
                .ToList();

        /// <summary>
        /// Die Einzelzaehlungen ausserhalb einer Kampagne, eines Jahres.
        ///
        /// Was einer Kampagne zugeordnet ist, steht in der Kampagne, nicht hier –
        /// sonst wuerde es im Jahresbestand doppelt auftauchen.
        ///
        /// Bewusst ohne Mandanten- und ohne Lagerfilter: so werden auch Zaehlungen
        /// sichtbar, deren Buchungskreisschluessel aus einem anderen Mandanten als
        /// der Pruefer stammt - der Kreuz-Mandanten-Fall.
        /// </summary>
        public static InventurEinzelinventurenStand Einzelinventuren(
            int jahr,
            IEnumerable<LagerplatzInventur> sitzungen,
            IEnumerable<InventurKampagneSitzung> zuordnungen)
        {
            // Session ids already assigned to a campaign; null assignments are skipped, and
            // duplicate ids collapse in the set, so a session listed twice is still excluded only
            // once.
            var zugeordnet = new HashSet<int>(
                (zuordnungen ?? Enumerable.Empty<InventurKampagneSitzung>())
                    .Where(z => z != null)
                    .Select(z => z.InventurId));

            // Year comes from the key date, falling back to the start time when none is set, so a
            // session started in January for a December key date counts in the earlier year.
            // Newest first, with the id breaking ties on equal start times so the order stays
            // stable.
            var anzeigen = (sitzungen ?? Enumerable.Empty<LagerplatzInventur>())
                .Where(s => s != null && JahrVon(s) == jahr && !zugeordnet.Contains(s.Id))
                .OrderByDescending(s => s.GestartetAm)
                .ThenByDescending(s => s.Id)
                .ToList();

            // An empty or null input yields an empty list for the year, never null.
            return new InventurEinzelinventurenStand(jahr, anzeigen);
        }

        /// <summary>
        /// Ob eine Kampagne zum gewaehlten Filter passt.
        ///
        /// Storniert bleibt eine Kampagne ohne Folgen; ausgeblendet wird sie nur hier.
        /// </summary>
        public static bool PasstZumFilter(InventurKampagnePhase phase, InventurUebersichtFilter filter) =>
            filter switch
            {
                InventurUebersichtFilter.Alle => true,
                InventurUebersichtFilter.Vorbereitung => phase == InventurKampagnePhase.Vorbereitung,
                InventurUebersichtFilter.Zaehlung => phase == InventurKampagnePhase.Zaehlung,
                InventurUebersichtFilter.Pruefung =>
                    phase == InventurKampagnePhase.Pruefung || phase == InventurKampagnePhase.BereitZumAbschluss,
                InventurUebersichtFilter.Abgeschlossen => phase == InventurKampagnePhase.Abgeschlossen,
                InventurUebersichtFilter.Storniert => phase == InventurKampagnePhase.Storniert,
                _ => true
            };

        /// <summary>
        /// Summe der Kennzahlen ueber alle Kampagnen, stornierte ausser Betracht.
        /// </summary>
        public static InventurKennzahlen Summe(IEnumerable<InventurKampagnenStand> kampagnen)
            => InventurKennzahlen.Summe(
                (kampagnen ?? Enumerable.Empty<InventurKampagnenStand>())
                    .Where(k => k != null && k.Kampagne.Status != InventurKampagneStatus.Storniert)
                    .Select(k => k.Kennzahlen));

        /// <summary>
        /// Baut den Jahresstand aus dem, was gelesen worden ist.
        /// </summary>
        /// <param name="sitzungenDesJahres">
        /// Alle Einzelzaehlungen eines Stichtagsjahres, auch die bereits zugeordneten -
        /// Einzelinventuren() filtert sie aus.
        /// </param>
        public static InventurJahresStand Baue(
            int jahr,
            IEnumerable<InventurKampagnenStand> kampagnen,
            IEnumerable<LagerplatzInventur> sitzungenDesJahres,
            IEnumerable<InventurKampagneSitzung> zuordnungen)
        {
            // Campaigns of other years are dropped here even if passed in, so callers may hand
            // over a wider set. Ordering mirrors the single counts: latest key date first, id as
            // tie-breaker.
            var desJahres = (kampagnen ?? Enumerable.Empty<InventurKampagnenStand>())
                .Where(k => k != null && k.Kampagne.Jahr == jahr)
                .OrderByDescending(k => k.Kampagne.Stichtag)
                .ThenByDescending(k => k.Kampagne.Id)
                .ToList();

            // The sum is taken over this year's campaigns only, and cancelled ones are left out of
            // it while still being listed.
            return new InventurJahresStand(
                jahr,
                desJahres,
                Summe(desJahres),
                Einzelinventuren(jahr, sitzungenDesJahres, zuordnungen));
        }
    }
}
