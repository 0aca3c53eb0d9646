using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Ergebnis des Bindeglieds zwischen Register und EÜR.</summary>
public sealed record AnlagenEuerQuelleErgebnis(
    IReadOnlyList<AfaAnlagegut> Rechentraeger,
    IReadOnlyList<AnlagenEuerNichtRechenbar> NichtRechenbar,
    SammelpostenLage Sammelposten,
    IReadOnlySet<int> BelegeMitAnlagegut,
    // Anlagenabgänge werden aus denselben Rechenträgern wie die EÜR-Ereignisse
    // ermittelt — einschließlich des Sammelposten-Scheinguts.
    IReadOnlyList<AfaAnlagegut> Abgangstraeger,
    IReadOnlyList<Anlagenabgang> Abgaenge,
    IReadOnlyList<EuerTaxEvent> Ereignisse)
{
    /// <summary>Je Ereignis, aus welcher Bewegung es kommt — für die Erklärung
    /// der Kennzahl, es fließt nicht in die Berechnung ein.</summary>
    public IReadOnlyDictionary<EuerTaxEvent, AnlagenEuerHerkunft> Herkunft { get; init; }
        = new Dictionary<EuerTaxEvent, AnlagenEuerHerkunft>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
}

/// <summary>Die Anlagenbewegung hinter einem EÜR-Ereignis.</summary>
public sealed record AnlagenEuerHerkunft(
    AnlagenEuerEreignisArt Art,
    Anlagegut? Anlage,
    int? Jahrgang);

/// <summary>
/// Ein Anlagegut, das aus dem Register genommen, aber nicht berechenbar ist —
/// zusammen mit dem Grund, der dagegensteht.
/// </summary>
public sealed record AnlagenEuerNichtRechenbar(Anlagegut Anlage, AnlagegutUmwandlungsGrund Grund);

/// <summary>
/// Bindeglied zwischen Anlagenregister und EÜR. Es entscheidet, welche
/// Anlagegüter als Rechenträger einer EÜR dienen, baut aus denen die
/// Zeitereignisse und berücksichtigt Nutzung, Sammelposten und Abgänge.
///
/// Ein Anlagegut, dessen Umwandlung in einen Abschreibungsträger an einem
/// Mangel scheitert, bleibt als nicht berechenbar ausgewiesen; die übrige
/// Berechnung bleibt weiterhin sichtbar.
///
/// Er liest kein SQL und schreibt kein Register — die Quelle der Zeilen und die
/// Zahlung der Ereignisse bleiben beim Aufrufer.
/// </summary>
public static class AnlagenEuerQuelle
{
    public static AnlagenEuerQuelleErgebnis Baue(
        IReadOnlyList<Anlagegut> registerZeilen,
        DateTime von,
        DateTime bis,
        AfaRegelwerk regelwerk,
        int wirtschaftsjahrBeginnMonat,
        Func<DateTime, UmsatzsteuerStatusArt>? steuerstatusAm = null)
    {
        // Eingabe ist untrusted — defekte Zeilen (null) zählen nicht zum
        // Register, sie überspringen, statt die gesamte Auswertung zu reißen.
        var zeilen = (registerZeilen ?? Array.Empty<Anlagegut>()).Where(z => z is not null).ToList();
        // Without a status source every month reads as Unknown, so standard taxation is never
        // assumed when months are present.
        var statusAm = steuerstatusAm
            ?? (static (_) => UmsatzsteuerStatusArt.Unbekannt);
        var traeger = new List<AfaAnlagegut>();
        var nichtRechenbar = new List<AnlagenEuerNichtRechenbar>();
        // Erfasstes Anlagegut je Abschreibungsträger — für die Herkunft der
        // Ereignisse, nicht für die Berechnung; der Sammelposten-Pfeiler ist
        // kein Anlagegut derselben Anlage und bleibt leer.
        var stammAnlageJeTraeger = new Dictionary<AfaAnlagegut, Anlagegut>(
            ReferenceEqualityComparer.Instance);
        foreach (var gut in zeilen)
        {
            var umwandlung = AnlagegutUmwandlung.Aus(gut, wirtschaftsjahrBeginnMonat, regelwerk);
            // A conversion that fails without a defect is dropped from both lists and shows up
            // nowhere in the result.
            if (umwandlung.Gelungen)
            {
                traeger.Add(umwandlung.Gut!);
                // Keyed by reference because records compare by value, and two equal carriers
                // would otherwise share one entry.
                stammAnlageJeTraeger[umwandlung.Gut!] = gut;
            }
            else if (umwandlung.IstMangel)
                // Nur Umwandlungsmängel begrenzen die EÜR.
                nichtRechenbar.Add(new AnlagenEuerNichtRechenbar(gut, umwandlung.Grund));
        }

        // The pool is built from all register rows, not only from those that converted into
        // carriers.
        var sammelposten = SammelpostenBauer.Baue(zeilen, regelwerk, wirtschaftsjahrBeginnMonat);
        // Document ids of zero or below count as unlinked and are left out.
        var belege = new HashSet<int>(
            traeger.Where(g => g.QuellBelegId > 0).Select(g => g.QuellBelegId));
        belege.UnionWith(sammelposten.QuellBelegIds);

        var ereignisse = new List<EuerTaxEvent>();
        var herkunft = new Dictionary<EuerTaxEvent, AnlagenEuerHerkunft>(
            ReferenceEqualityComparer.Instance);

        void Uebernimm(IEnumerable<EuerTaxEvent> neue, AnlagenEuerHerkunft woher)
        {
            foreach (var ereignis in neue)
            {
                ereignisse.Add(ereignis);
                // If the same event instance arrives twice, the list holds it twice and the later
                // origin wins.
                herkunft[ereignis] = woher;
            }
        }

        foreach (var rechentraeger in traeger)
        {
            Uebernimm(
                AfaEreignisFabrik.FuerZeitraum(rechentraeger, von, bis),
                new AnlagenEuerHerkunft(
                    AnlagenEuerEreignisArt.Abschreibung,
                    stammAnlageJeTraeger[rechentraeger],
                    null));
        }

        // Je Gut mit Steuerdaten und je Kalenderjahr des Zeitraums die
        // Nutzungsereignisse; Regelbesteuerung gilt nur, wenn jeder
        // Umsatzsteuermonat mit Bemessungsgrundlage in ihr liegt.
        foreach (var nutzungsgebunden in zeilen.Where(g => g.AnlageSteuerdatenJson is not null))
        {
            // Every calendar year the period touches is visited; for example, 1 Jul 2023 to 30 Jun
            // 2024 gives 2023 and 2024.
            for (var jahr = von.Year; jahr <= bis.Year; jahr++)
            {
                var pruefung = AnlageSteuerdatenRegeln.Parse(nutzungsgebunden.AnlageSteuerdatenJson);
                var ustMonate = pruefung.IstBerechenbar
                    ? pruefung.Daten?.Jahre?.FirstOrDefault(x => x.Jahr == jahr)?.UstMonate
                    : null;
                // A null here means no calculable tax data for that year and is passed on as
                // unknown, not as false. If no month has a positive base, All returns true on the
                // empty array.
                var hatRegelbesteuerungUst = ustMonate
                    ?.Where(m => m.Monat is >= 1 and <= 12 && m.Bemessungsgrundlage > 0)
                    .Select(m => statusAm(new DateTime(jahr, m.Monat, DateTime.DaysInMonth(jahr, m.Monat))))
                    .ToArray();

                Uebernimm(
                    AnlageNutzungsQuellen.Ereignisse(
                        nutzungsgebunden,
                        jahr,
                        von,
                        bis,
                        hatRegelbesteuerungUst is null
                            ? null
                            : hatRegelbesteuerungUst.All(a => a == UmsatzsteuerStatusArt.Regelbesteuerung)),
                    new AnlagenEuerHerkunft(AnlagenEuerEreignisArt.Nutzung, nutzungsgebunden, null));
            }
        }

        foreach (var jahrgang in sammelposten.Jahrgaenge)
        {
            Uebernimm(
                SammelpostenEreignisFabrik.FuerZeitraum(jahrgang, von, bis),
                new AnlagenEuerHerkunft(AnlagenEuerEreignisArt.Sammelposten, null, jahrgang.Wirtschaftsjahr));
        }

        // Register carriers come before the pool covering carriers, and the index pairing below
        // depends on this order.
        var abgangstraeger = traeger.Concat(sammelposten.Deckungstraeger).ToList();
        var abgaenge = AnlagenabgangRechner.Alle(abgangstraeger);
        // Jeder von AnlagenabgangRechner.Alle zurückgegebene Anlagenabgang
        // gehört zu einem Rechenträger mit AbgangDatum; die Paarung verbindet
        // dieselben Instanzen bis zur Ereignisbildung, ohne Record-Gleichheit
        // als Schlüssel zu verwenden.
        var abgangsGuter = abgangstraeger.Where(t => t?.AbgangDatum is not null).ToList();
        for (var i = 0; i < abgaenge.Count; i++)
        {
            // Index pairing is used only when the dated carriers and the disposals have the same
            // count; otherwise the origin carries no asset. Pool covering carriers have no
            // register entry, so their lookup also yields null.
            var abgangsGut = abgangsGuter.Count == abgaenge.Count ? abgangsGuter[i] : null;
            Uebernimm(
                AnlagenabgangEreignisFabrik.FuerZeitraum(abgaenge[i], von, bis),
                new AnlagenEuerHerkunft(
                    AnlagenEuerEreignisArt.Abgang,
                    abgangsGut is not null && stammAnlageJeTraeger.TryGetValue(abgangsGut, out var stamm)
                        ? stamm
                        : null,
                    null));
        }

        return new AnlagenEuerQuelleErgebnis(
            traeger, nichtRechenbar, sammelposten, belege, abgangstraeger, abgaenge, ereignisse)
        {
            Herkunft = herkunft
        };
    }

    /// <summary>
    /// Liefert den Umsatzsteuerstatus zu einem Tag. Sind Zeiträume erfasst,
    /// gelten nur sie; ohne Zeiträume dient der Stammdaten-Freitext als
    /// Rückfall.
    /// </summary>
    public static Func<DateTime, UmsatzsteuerStatusArt> SteuerstatusAm(
        IReadOnlyCollection<UmsatzsteuerStatusZeitraum>? zeitraeume,
        string? stammdatenFreitext)
    {
        var liste = zeitraeume ?? Array.Empty<UmsatzsteuerStatusZeitraum>();
        // The presence of any period alone decides the source; the free text is read only when the
        // list is empty.
        return tag => liste.Count > 0
            ? UmsatzsteuerStatus.ZumStichtag(liste, tag)
            : UmsatzsteuerStatus.ZumStichtagMitRueckfall(
                liste, tag, stammdatenFreitext).Art;
    }
}
