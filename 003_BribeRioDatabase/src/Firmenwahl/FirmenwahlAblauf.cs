namespace BribeRio.Database.Firmenwahl;

/// <summary>
/// Der Ablauf der Firmenwahl: aus den aktiven Mitgliedschaften der angemeldeten Kennung wird die Firma bestimmt,
/// mit der gearbeitet wird – ohne Frage, wo sie feststeht, sonst über den Dialog.
/// </summary>
public static class FirmenwahlAblauf
{
    /// <summary>
    /// Führt die Firmenwahl aus.
    /// </summary>
    /// <param name="dienst">Wofür der Dialog den Server fragt (<see cref="IFirmenwahlDienst"/>).</param>
    /// <param name="speicher">Das Merken; <c>null</c> heißt <b>nicht</b> merken.</param>
    /// <param name="kennung">Die Kennung, die gerade angemeldet ist.</param>
    /// <param name="anlass">Wie der Dialog geöffnet worden ist – beim Anmelden, durch den Wechsel.</param>
    /// <param name="bevorzugteFirmaId">Liegt sie unter den aktiven, wird sie ohne Frage gewählt.</param>
    /// <param name="geoeffneteFirmaId">Die Firma, die offen ist. Beim <see cref="FirmenwahlAnlass.Wechsel"/> wird sie
    /// nicht angeboten und nicht übernommen.</param>
    /// <param name="frage">
    /// Stellt die Wahl unter den aktiven Firmen. <c>null</c> meldet <b><see cref="FirmenwahlAusgang.FrageNoetig"/></b>;
    /// keine gültige Antwort meldet <b><see cref="FirmenwahlAusgang.Abgebrochen"/></b>.
    /// </param>
    public static async Task<FirmenwahlErgebnis> FuehreAsync(IFirmenwahlDienst dienst, IFirmenwahlSpeicher? speicher,
        Guid kennung, FirmenwahlAnlass anlass, int? bevorzugteFirmaId = null, int? geoeffneteFirmaId = null,
        Func<FirmenwahlFrage, FirmenMitgliedschaft?>? frage = null)
    {
        ArgumentNullException.ThrowIfNull(dienst);

        // Alle Mitgliedschaften (auch inaktive) der angemeldeten Kennung.
        var mitgliedschaften = (await dienst.MitgliedschaftenAsync() ?? Array.Empty<SharedModels.BenutzerFirma>())
            .Where(m => m != null && m.User_Id == kennung).OrderBy(m => m.Id).ToList();
        // No membership of this identity at all, active or not, yields KeineFirma before the store
        // is read.
        if (mitgliedschaften.Count == 0)
            return new FirmenwahlErgebnis(FirmenwahlAusgang.KeineFirma, null, 0, false, null);

        // Several active memberships in one company collapse to the one with the lowest Id, so
        // each company is offered once.
        var aktive = mitgliedschaften.Where(m => m.Aktiv)
            .GroupBy(m => m.Firma_Id).Select(firma => firma.First()).OrderBy(m => m.Id).ToList();
        // The membership reported here is the one with the lowest Id.
        if (aktive.Count == 0)
            return new FirmenwahlErgebnis(FirmenwahlAusgang.KeineAktiveMitgliedschaft,
                mitgliedschaften[0], 0, false, null);

        // A failing or absent store reads as nothing remembered.
        var gemerkt = await LiesAsync(speicher, kennung);

        // Beim Wechsel wird die geöffnete Firma nicht noch einmal angeboten.
        if (anlass == FirmenwahlAnlass.Wechsel)
        {
            // With no open company given, every active company counts as another.
            var andere = aktive.Where(m => m.Firma_Id != geoeffneteFirmaId).ToList();
            if (andere.Count == 0)
                return new FirmenwahlErgebnis(FirmenwahlAusgang.KeineAndere, null, aktive.Count, false, gemerkt);
            // Vorbelegt ist die gemerkte unter den anderen, sonst die erste.
            return await FrageAsync(dienst, anlass, aktive, gemerkt, andere.FirstOrDefault(m => m.Firma_Id == gemerkt) ?? andere[0],
                geoeffneteFirmaId, frage);
        }

        // Die bevorzugte Firma steht vor dem einzigen Mitglied und vor der gemerkten.
        var vorbelegt = bevorzugteFirmaId is int bevorzugt ? aktive.FirstOrDefault(m => m.Firma_Id == bevorzugt) : null;

        // Bei der Fortsetzung ohne bevorzugte Firma gilt die gemerkte, sofern sie noch aktiv ist.
        var antwort = vorbelegt ?? (aktive.Count == 1 ? aktive[0] : null);
        // Only Fortsetzung without a preferred id takes the remembered company unasked; a
        // preferred id that is not active falls through to the question.
        if (antwort == null && anlass == FirmenwahlAnlass.Fortsetzung && bevorzugteFirmaId == null)
            antwort = aktive.FirstOrDefault(m => m.Firma_Id == gemerkt);
        if (antwort != null)
            return new FirmenwahlErgebnis(FirmenwahlAusgang.Gewaehlt, antwort, aktive.Count, false, gemerkt);

        // No open company is passed here, since only Wechsel excludes one.
        return await FrageAsync(dienst, anlass, aktive, gemerkt,
            aktive.FirstOrDefault(m => m.Firma_Id == gemerkt) ?? aktive[0], null, frage);
    }

    /// <summary>
    /// Merkt die gewählte Firma. Stimmt sie mit der bisher gemerkten überein, wird nicht geschrieben; Fehler des
    /// Speichers werden verschluckt.
    /// </summary>
    public static async Task MerkeAsync(IFirmenwahlSpeicher? speicher, Guid kennung, int firmaId, int? bisher = null)
    {
        // Nothing is written without a store, for ids of zero or below, or when the id equals the
        // one already remembered.
        if (speicher == null || firmaId <= 0 || bisher == firmaId) return;
        try { await speicher.MerkeAsync(kennung, firmaId); }
        catch (Exception) { /* ein Merken zählt nie mehr als die Anmeldung */ }
    }

    private static async Task<FirmenwahlErgebnis> FrageAsync(IFirmenwahlDienst dienst, FirmenwahlAnlass anlass,
        List<SharedModels.BenutzerFirma> aktive, int? gemerkt, SharedModels.BenutzerFirma vorbelegt,
        int? geoeffneteFirmaId, Func<FirmenwahlFrage, FirmenMitgliedschaft?>? frage)
    {
        if (frage == null)
            return new FirmenwahlErgebnis(FirmenwahlAusgang.FrageNoetig, null, aktive.Count, false, gemerkt);

        var firmen = await dienst.FirmenAsync(aktive.Select(m => m.Firma_Id).ToList()) ?? Array.Empty<FirmaAnzeige>();
        // Null entries are dropped and repeated ids reduced to the first, since ToDictionary
        // throws on a duplicate key.
        var anzeigen = firmen.Where(a => a != null).GroupBy(a => a.FirmaId).ToDictionary(firma => firma.Key, firma => firma.First());
        // A company without display data is still offered, with empty texts and not marked as
        // owned.
        var nachFirma = aktive.Select(m => new FirmenMitgliedschaft(m, anzeigen.TryGetValue(m.Firma_Id, out var anzeige) ? anzeige : new FirmaAnzeige(m.Firma_Id, null, null, false))).ToList();
        // Single by reference holds because the preselection always comes from aktive, which maps
        // one-to-one onto nachFirma.
        var antwort = frage(new FirmenwahlFrage(anlass, nachFirma, nachFirma.Single(f => ReferenceEquals(f.Mitglied, vorbelegt)),
            geoeffneteFirmaId));
        var ergebnis = antwort == null ? null : aktive.FirstOrDefault(m => m.Firma_Id == antwort.FirmaId);
        // On Wechsel, choosing the open company again counts as a cancel.
        if (ergebnis == null || (anlass == FirmenwahlAnlass.Wechsel && ergebnis.Firma_Id == geoeffneteFirmaId))
            return new FirmenwahlErgebnis(FirmenwahlAusgang.Abgebrochen, null, aktive.Count, true, gemerkt);
        return new FirmenwahlErgebnis(FirmenwahlAusgang.Gewaehlt, ergebnis, aktive.Count, true, gemerkt);
    }

    private static async Task<int?> LiesAsync(IFirmenwahlSpeicher? speicher, Guid kennung)
    {
        if (speicher == null) return null;
        try { return await speicher.LiesAsync(kennung); }
        catch (Exception) { return null; }
    }
}
