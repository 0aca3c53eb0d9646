using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Bereitet die Inventurkampagne für den Prüfbericht auf — als Schnappschuss, rein in
/// Berichtsform.
/// </summary>
/// <remarks>
/// <para>Legt die Datenform fest, die beide Ausgaben (Vorschau-HTML und PDF) gleich darstellen:
/// die Kennzahlen der Kampagne, die Übersicht je Regal, die Abweichungen, den Sitzungsverlauf je
/// Lagerplatz, die gezählten Positionen und das Protokoll.</para>
/// <para>Stornierte Zählungen zählen nicht als maßgebliche Sitzung eines Lagerplatzes; die
/// Abweichungen stammen nur aus den Positionen der maßgeblichen Sitzungen.</para>
/// <para>Was an den Sollbeständen hängt, wird nur gezeigt, wenn die Kampagne Sollbestände
/// ausweist; Wertzahlen werden nur gezeigt, wenn zugleich Sollbestände sichtbar sind.</para>
/// </remarks>
public static class InventurKampagnenBerichtAufbereiter
{
    /// <summary>
    /// Baut die Berichtsdaten zu einem Inventur­kampagnen-Stand.
    /// </summary>
    /// <param name="stand">Der Kampagnen-Stand.</param>
    /// <param name="positionen">Die Zählpositionen der Sitzungen der Kampagne — oder <c>null</c>.</param>
    /// <param name="protokoll">Das Kampagnen-Protokoll — oder <c>null</c>, wenn der Bezug nicht gelang.</param>
    /// <param name="zustaendigJeRegal">Die eingetragene Zuständigkeit je Regal — oder <c>null</c>, wenn sie nicht zu ermitteln war.</param>
    /// <param name="artikelAufloeser">Löst die Artikelnummer und den Anzeigenamen einer Produktnummer; <c>null</c> lässt die Artikel ohne Namen.</param>
    /// <param name="sollSichtbar">Ob die Kampagne Sollbestände ausweist.</param>
    /// <param name="beschriftung">Die Beschriftung.</param>
    /// <param name="firmenname">Firmenname für den Bericht.</param>
    /// <param name="erstelltVonName">Anzeigename des Erstellers.</param>
    /// <param name="erstelltAm">Zeitpunkt der Erstellung.</param>
    /// <param name="wertzahlen">Die Wertzahlen; ohne sie — oder wenn sie nicht verfügbar sind — fehlt der Wert komplett.</param>
    /// <param name="wertSichtbar">Ob der Bericht Wertzahlen überhaupt zeigen soll.</param>
    public static InventurKampagnenBerichtDaten Aufbereiten(
        InventurKampagnenStand stand,
        IEnumerable<InventurPosition> positionen,
        IReadOnlyList<InventurKampagneProtokollEintrag> protokoll,
        IReadOnlyDictionary<InventurRegalSchluessel, string> zustaendigJeRegal,
        Func<int, (string ArtikelNr, string Bezeichnung)> artikelAufloeser,
        bool sollSichtbar,
        InventurKampagnenBerichtBeschriftung beschriftung,
        string firmenname,
        string erstelltVonName,
        DateTime erstelltAm,
        InventurWertzahlenAnsicht wertzahlen = null,
        bool wertSichtbar = false)
    {
        if (stand == null)
            throw new ArgumentNullException(nameof(stand));
        if (beschriftung == null)
            throw new ArgumentNullException(nameof(beschriftung));

        // Converts to local time only when a value is present, so a missing timestamp stays empty
        // instead of being converted.
        DateTime? OrtszeitOderLeer(DateTime? wert) =>
            wert.HasValue ? beschriftung.Ortszeit?.Invoke(wert.Value) ?? wert : null;

        InventurKampagne kampagne = stand.Kampagne;
        InventurKennzahlen kennzahlen = stand.Kennzahlen;
        InventurBereichsAbschluss bereiche = InventurBereichsAbschluss.Aus(stand.Plaetze, kennzahlen);
        bool sollSichtbar1 = sollSichtbar;
        // Values are shown only when target stock is visible, values are requested and the figures
        // report themselves available; otherwise every value column stays null.
        InventurWertzahlenAnsicht werte = sollSichtbar1 && wertSichtbar && wertzahlen?.Verfuegbar == true ? wertzahlen : null;
        Dictionary<int, InventurKampagnenPlatzStand> platzJeSitzung = [];
        Func<int, (string, string)> aufloeser = artikelAufloeser ?? (id => ($"#{id}", $"Produkt #{id}"));
        Dictionary<int, LagerplatzInventur> sitzungJeId = [];
        HashSet<int> massgeblicheSitzungen = [];
        IReadOnlyDictionary<InventurRegalSchluessel, string> zustaendigJeRegal1 = zustaendigJeRegal;

        // Maßgeblich ist je Lagerplatz die erste nicht stornierte Sitzung.
        List<InventurKampagnenBerichtSitzung> sitzungen = [];
        foreach (InventurKampagnenPlatzStand platz in stand.Plaetze)
        {
            IReadOnlyList<LagerplatzInventur> platzSitzungen = platz.Sitzungen ?? [];
            // The first non-cancelled session per location is the authoritative one; if every
            // session is cancelled, none is, and that location contributes no positions to the
            // deviations.
            LagerplatzInventur massgeblich = platzSitzungen.FirstOrDefault(a => a.Status != InventurStatus.Storniert);
            if (massgeblich != null)
                massgeblicheSitzungen.Add(massgeblich.Id);
            for (int i = 0; i < platzSitzungen.Count; i++)
            {
                LagerplatzInventur sitzung = platzSitzungen[i];
                // Every session, cancelled ones included, is registered here so that its positions
                // still appear in the item list, marked by whether they belong to the
                // authoritative session.
                platzJeSitzung[sitzung.Id] = platz;
                sitzungJeId[sitzung.Id] = sitzung;
                bool aktuell = massgeblich?.Id == sitzung.Id;
                bool sitzungAbgeschlossen = sitzung.Status == InventurStatus.Abgeschlossen;
                // A non-cancelled session is flagged as having later sessions only when a
                // completed session follows it in the list; later open or cancelled sessions do
                // not count.
                bool weitereSitzungen = sitzung.Status != InventurStatus.Storniert
                    && platzSitzungen.Skip(i + 1).Any(a => a.Status == InventurStatus.Abgeschlossen);
                // Only a completed session can be flagged as having predecessors, and only
                // non-cancelled earlier sessions qualify.
                bool vorangehendeSitzungen = sitzungAbgeschlossen
                    && platzSitzungen.Take(i).Any(a => a.Status != InventurStatus.Storniert);
                sitzungen.Add(new(sitzung.Anzeige, PlatzName(platz), beschriftung.Sitzungszustand?.Invoke(sitzung.Status) ?? InventurTexte.StatusLabel(sitzung.Status),
                    OrtszeitOderLeer(sitzungAbgeschlossen ? sitzung.AbgeschlossenAm : null),
                    aktuell, weitereSitzungen, vorangehendeSitzungen));
            }
        }

        // Positions whose session id is not among the campaign's locations are dropped, so the
        // lookups into both dictionaries below cannot miss.
        List<InventurKampagnenBerichtPosition> posten = (positionen ?? []).Where(p => p != null && platzJeSitzung.ContainsKey(p.InventurId))
            .Select(p =>
            {
                InventurKampagnenPlatzStand platz = platzJeSitzung[p.InventurId];
                (string ArtikelNr, string Bezeichnung) artikel = aufloeser(p.ProduktId);
                bool masse = InventurZaehlRegeln.IstGezaehlt(p);
                // The difference is computed only for counted positions, so an uncounted item
                // never shows a difference of zero.
                int? differenz = masse ? InventurZaehlRegeln.Differenz(p) : null;
                string platzName = PlatzName(platz);
                string sitzungName = sitzungJeId[p.InventurId].Anzeige;
                bool sitzungAktuell = massgeblicheSitzungen.Contains(p.InventurId);
                // An empty or blank result from the resolver falls back to the product number, the
                // same way a missing resolver does.
                string artikelNr = string.IsNullOrWhiteSpace(artikel.ArtikelNr) ? $"#{p.ProduktId}" : artikel.ArtikelNr;
                string bezeichnung = string.IsNullOrWhiteSpace(artikel.Bezeichnung) ? $"Produkt #{p.ProduktId}" : artikel.Bezeichnung;
                int? sollMenge = sollSichtbar1 ? p.SollMenge : null;
                int? istMenge = masse ? p.IstMenge : null;
                // Hiding target stock also hides the difference, the corrected-stock flag, the
                // reason and the comment, since each of them would reveal the target quantity.
                int? differenzCell = sollSichtbar1 ? differenz : null;
                bool? bestandKorrigiert = sollSichtbar1 ? p.BestandKorrigiert : null;
                // A reason is printed only for a non-zero difference; an uncounted position has a
                // null difference, which counts as zero here.
                string grund = sollSichtbar1 && differenz.GetValueOrDefault() != 0 && p.AbweichungsGrund.HasValue
                    ? InventurTexte.GrundLabel(p.AbweichungsGrund.Value) : "";
                string kommentar = sollSichtbar1 ? p.Kommentar ?? "" : "";
                decimal? wert = werte?.WertJePosition.TryGetValue(p.Id, out decimal? w) == true ? w : null;
                return new InventurKampagnenBerichtPosition(platzName, sitzungName, sitzungAktuell, artikelNr, bezeichnung,
                    sollMenge, istMenge, differenzCell, bestandKorrigiert, grund, kommentar, wert);
            })
            .OrderBy(p => p.Platz, NatuerlicheReihenfolge.Vergleicher)
            .ThenBy(p => p.Sitzung, StringComparer.Ordinal)
            .ThenBy(p => p.Bezeichnung, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Abweichungen nur aus gezählten Positionen der maßgeblichen Sitzungen.
        List<InventurKampagnenBerichtAbweichung> abweichungen = sollSichtbar1
            ? posten.Where(p => p.SitzungAktuell && p.Ist.HasValue && p.Differenz.GetValueOrDefault() != 0)
            .Select(p => new InventurKampagnenBerichtAbweichung(p.Platz, p.Sitzung, p.ArtikelNr, p.Bezeichnung, p.Soll.GetValueOrDefault(), p.Ist.Value, p.Differenz.Value, p.Differenzwert))
            .ToList() : [];

        List<InventurKampagnenBerichtBereich> bereicheListe = stand.Regale.Select(r =>
        {
            InventurBereichsAbschluss b = InventurBereichsAbschluss.Aus(r.Plaetze, r.Kennzahlen);
            string regal = beschriftung.Regal?.Invoke(r.Schluessel) ?? InventurRegalCloudText.Anzeige(r.Schluessel, true);
            string phase = beschriftung.Phase?.Invoke(r.Phase) ?? r.Phase.ToString();
            bool vollstaendig = b.VollstaendigGeprueft;
            int platzGesamt = r.Kennzahlen.PlaetzeGesamt;
            int platzGezaehlt = r.Kennzahlen.PlaetzeAbgeschlossen;
            int posTotal = b.PositionenGesamt;
            int posGezaehlt = b.Gezaehlt;
            int posGeprueft = b.Geprueft;
            int? abw = sollSichtbar1 ? b.Abweichungen : null;
            int? offeneNachzaehlungen = b.OffeneNachzaehlungen;
            DateTime? gebuchtAm = OrtszeitOderLeer(b.GebuchtAmUtc);
            // A shelf that is missing from the responsibility map, or maps to null, is shown with
            // an empty name.
            string zustaendig = zustaendigJeRegal1?.TryGetValue(r.Schluessel, out string z) == true ? z ?? "" : "";
            // Shelves without an entry in the value figures get no difference value instead of
            // zero.
            decimal? differenzwert = werte?.JeRegal.TryGetValue(r.Schluessel, out InventurWertzahlen d) == true ? d.Differenzwert : null;
            return new InventurKampagnenBerichtBereich(regal, phase, vollstaendig, platzGesamt,
                platzGezaehlt, posTotal, posGezaehlt, posGeprueft, abw, offeneNachzaehlungen, gebuchtAm, zustaendig, differenzwert);
        }).ToList();

        // Null entries are removed first so that the sorting and the reopened check below can read
        // every entry's fields.
        List<InventurKampagneProtokollEintrag> eintraege = (protokoll ?? [])
            .Where(e => e != null).ToList();

        // Jüngste Einträge zuerst; bei gleichem Zeitstempel entscheidet die Id.
        List<InventurKampagnenBerichtProtokoll> protokollzeilen = eintraege
            .OrderByDescending(e => e.Zeitpunkt).ThenByDescending(e => e.Id)
            .Select(e => new InventurKampagnenBerichtProtokoll(
                beschriftung.Ortszeit?.Invoke(e.Zeitpunkt) ?? e.Zeitpunkt, beschriftung.Aktion?.Invoke(e.Aktion) ?? e.Aktion.ToString(), e.BenutzerName ?? "",
                e.Begruendung ?? "", ProtokollDetail(e))).ToList();

        // The completion time and the person who closed the campaign are shown only for a
        // completed campaign, even if those fields are filled otherwise.
        bool abgeschlossen = kampagne.Status == InventurKampagneStatus.Abgeschlossen;
        // Whether the log could be loaded is passed separately, so an empty log can be told apart
        // from a log that could not be loaded.
        return new(firmenname ?? "", kampagne.Bezeichnung ?? "", beschriftung.Typ?.Invoke(kampagne.InventurTyp) ?? InventurTexte.TypLabel(kampagne.InventurTyp),
            kampagne.Stichtag, beschriftung.Phase?.Invoke(stand.Phase) ?? stand.Phase.ToString(), kampagne.Status, kampagne.VerantwortlichVonName ?? "",
            abgeschlossen ? OrtszeitOderLeer(kampagne.AbgeschlossenAm) : null,
            abgeschlossen ? kampagne.AbgeschlossenVonName ?? "" : "",
            kampagne.Blindzaehlung, sollSichtbar, eintraege.Any(e => e.Aktion == InventurKampagneProtokollAktion.WiederGeoeffnet),
            new(kennzahlen.PlaetzeGesamt, kennzahlen.PlaetzeAbgeschlossen, kennzahlen.PositionenGesamt,
                kennzahlen.Gezaehlt, kennzahlen.Geprueft, sollSichtbar ? kennzahlen.Abweichungen : null, kennzahlen.OffeneNachzaehlungen, kennzahlen.VollstaendigGeprueft,
                werte?.Kampagne.Differenzwert, werte?.Kampagne.Fehlwert, werte?.Kampagne.Mehrwert, werte?.Kampagne.OhneBewertung),
            OrtszeitOderLeer(bereiche.GebuchtAmUtc), bereicheListe, abweichungen, sitzungen, posten,
            protokoll != null, protokollzeilen, erstelltVonName ?? "", erstelltAm, wertSichtbar && werte != null,
            werte?.Kampagne.NichtFestgeschrieben ?? 0);
    }

    private static string PlatzName(InventurKampagnenPlatzStand platz) =>
        platz.Lagerort?.DisplayName ?? $"Lagerplatz #{platz.LagerortId}";

    private static string ProtokollDetail(InventurKampagneProtokollEintrag e)
    {
        List<string> teile = [];
        // The count is printed as a number of storage locations whenever it is set, including
        // zero.
        if (e.Anzahl is int anzahl) teile.Add($"{anzahl} Lagerplätze");
        // Either side may be empty, so with only a new value the detail reads as " → new".
        if (!string.IsNullOrEmpty(e.Vorher) || !string.IsNullOrEmpty(e.Nachher)) teile.Add(e.Vorher + " → " + e.Nachher);
        if (!string.IsNullOrWhiteSpace(e.Detail)) teile.Add(e.Detail);
        return string.Join(" · ", teile);
    }
}
