/*
 * Decides whether an EÜR report may be frozen and builds the German explanations shown to the
 * user. `DarfFestschreiben` checks in order the report, the right, the period, the result, the
 * author and the rule version, and answers with the first obstacle found and its reason.
 * `DarfNochGeschriebenWerden` repeats a last comparison of the stored state immediately before
 * writing. `ZeitraumGrund` assembles the long period message from the constants above, and `Baue`
 * in `EuerFestschreibungBauer` repeats the author and rule-version checks on its side.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Tax.Euer;

public static class EuerFestschreibungsRegel
{
    /// <summary>
    /// Der Hinweis auf ein Rumpfwirtschaftsjahr, das dieses Programm nicht von
    /// einer Zwischenauswertung unterscheiden kann.
    /// </summary>
    public const string RumpfwirtschaftsjahrVorbehalt =
        "Ist dieser Zeitraum ein Rumpfwirtschaftsjahr — Betriebseröffnung (§ 8b Satz 2 " +
        "EStDV), Betriebsaufgabe oder eine Umstellung nach § 4a Abs. 1 Nr. 2 Satz 2 " +
        "EStG —, dann ist er richtig, und dieses Programm kann ihn trotzdem nicht " +
        "festschreiben: es unterscheidet ihn nicht von einer Zwischenauswertung. " +
        "Weichen Sie dann NICHT auf ein volles Jahr aus. Das schriebe eine Erklärung über " +
        "einen Zeitraum fest, den Ihr Betrieb so nicht hatte — nach § 146 AO nie wieder " +
        "entfernbar, und der Gewinn wäre ein anderer.";

    /// <summary>
    /// Der Ausweg über den Bereichsmodus für das Wirtschaftsjahr. Er wird nur
    /// angeboten, wenn der Wirtschaftsjahresbeginn gelesen werden konnte.
    /// </summary>
    public const string AuswegUeberDenBereichsmodus =
        "Stellen Sie die Bereichsauswahl oben im Fenster auf den vierten und letzten " +
        "Eintrag — den Bereichsmodus für das Wirtschaftsjahr —, bauen Sie den Bericht " +
        "neu auf und schreiben Sie ihn dann fest.";

    /// <summary>
    /// Der Vorbehalt der Berichtigung.
    /// </summary>
    public const string BerichtigungsVorbehalt =
        "Meinen Sie eine BERICHTIGUNG — es gibt für genau diesen Zeitraum bereits " +
        "eine Feststellung —, dann brechen Sie hier ab: dieses Programm hat keine " +
        "gefunden, und ein Lesefehler sieht dabei genauso aus wie „nichts vorhanden\". " +
        "Ein Festschreiben über einen anderen Zeitraum ersetzt die alte Zeile NICHT, " +
        "sondern stellt eine zweite daneben — beide nach § 146 AO unentfernbar.";

    /// <summary>
    /// Die größte erlaubte Länge des Anlasses einer Festschreibung.
    /// </summary>
    public const int AnlassHoechstlaenge = 256;

    /// <summary>
    /// Darf dieser Bericht festgeschrieben werden?
    ///
    /// Geprüft werden der Reihe nach das Recht, der Zeitraum, das Ergebnis,
    /// der Verfasser und der Regelstand.
    /// </summary>
    public static EuerFestschreibungsErgebnis DarfFestschreiben(
        EuerReport? bericht,
        string verfasser,
        string regelVersion,
        System.Func<string, bool> hatRecht,
        WirtschaftsjahrAufloesung? wirtschaftsjahr,
        bool liegtFeststellungFuerDenselbenZeitraumVor)
    {
        if (bericht is null)
        {
            return Nein(EuerFestschreibungsHindernis.KeinBericht, "Es liegt kein Bericht vor, der festgeschrieben werden könnte.");
        }

        // Without a resolved fiscal year, a fallback built with
        // `WirtschaftsjahrBefund.NichtLesbar` supplies the begin month for the later checks and
        // texts.
        var wj = wirtschaftsjahr ?? Wirtschaftsjahresbeginn.Fiktion(WirtschaftsjahrBefund.NichtLesbar);

        // A null delegate counts as a missing right. This check comes before the period check, so
        // a user without the right is told nothing about the period.
        if (hatRecht is null || !hatRecht("Euer.Festschreiben"))
        {
            return new EuerFestschreibungsErgebnis
            {
                Hindernis = EuerFestschreibungsHindernis.RechtFehlt,
                FehlendesRecht = "Euer.Festschreiben",
                Grund = "Zum Festschreiben einer EÜR fehlt das Recht \"Euer.Festschreiben\".",
            };
        }

        // The full-year test is skipped when a record for the same period already exists. Example:
        // 01.01.2024 to 30.06.2024 with no existing record fails here if
        // `IstVollesWirtschaftsjahr` rejects it for the begin month.
        if (!liegtFeststellungFuerDenselbenZeitraumVor && !Wirtschaftsjahresbeginn.IstVollesWirtschaftsjahr(bericht.From, bericht.To, wj.BeginnMonat))
        {
            return Nein(EuerFestschreibungsHindernis.ZeitraumIstKeinWirtschaftsjahr, ZeitraumGrund(bericht.From, bericht.To, wj));
        }

        var ergebnis = bericht.Ergebnis;
        // Refuses when there is no result, the status is blocking or no profit was computed. If
        // `NurDieGegenprobeSperrt` is set, the report passes despite any of these.
        if ((ergebnis is null || ergebnis.Status == EuerPruefstatus.Sperrend || ergebnis.Gewinn is null) && !bericht.NurDieGegenprobeSperrt)
        {
            return Nein(EuerFestschreibungsHindernis.BerichtSperrt, "Dieser Bericht weist keinen Gewinn aus. Eine Welt, deren Ergebnis nicht ermittelt werden konnte, lässt sich nicht einfrieren — die offenen Prüfhinweise gehören zuerst geklärt.");
        }

        // Whitespace counts as missing, the same rule `Baue` applies to `Verfasser`.
        if (string.IsNullOrWhiteSpace(verfasser))
        {
            return Nein(EuerFestschreibungsHindernis.VerfasserFehlt, "Der angemeldete Benutzer ist nicht bekannt. Eine Feststellung ohne Verfasser ist kein Nachweis, und sie ließe sich nachträglich nicht berichtigen.");
        }

        // Uses the same lookup as `Baue`, so a version accepted here is also found when the draft
        // is built.
        if (EuerRegelstand.Fuer(regelVersion) is null)
        {
            return Nein(EuerFestschreibungsHindernis.RegelstandFehlt, "Der Regelstand dieses Berichts ist in diesem Programm nicht hinterlegt. Unter welchen Regeln die Zahlen entstanden sind, ließe sich damit nicht nachweisen.");
        }

        return new EuerFestschreibungsErgebnis { Hindernis = EuerFestschreibungsHindernis.Keines, Grund = "Der Bericht kann festgeschrieben werden." };
    }

    /// <summary>
    /// Darf nach dieser Sichtprüfung tatsächlich geschrieben werden?
    /// </summary>
    /// <param name="beiDerPruefung">Der Bestand, wie der Bildschirm ihn bei der Prüfung gesehen hat.</param>
    /// <param name="unmittelbarVorDemSchreiben">Der Bestand, wie der Bildschirm ihn gerade lädt.</param>
    /// <returns>
    /// <see cref="EuerFestschreibungsHindernis.BestandHatSichGeaendert"/>, wenn sich
    /// der Bestand seit der Prüfung geändert hat.
    /// </returns>
    public static EuerFestschreibungsErgebnis DarfNochGeschriebenWerden(int? beiDerPruefung, int? unmittelbarVorDemSchreiben)
    {
        // Compares the two nullable counts directly: null against null passes, while 3 against 4
        // or null against 1 returns `BestandHatSichGeaendert`.
        if (beiDerPruefung != unmittelbarVorDemSchreiben)
        {
            return Nein(
                EuerFestschreibungsHindernis.BestandHatSichGeaendert,
                "Seit der Prüfung hat sich die Feststellungslage zu diesem Zeitraum geändert — " +
                "vermutlich hat ein anderer Arbeitsplatz inzwischen festgeschrieben oder berichtigt. " +
                "Es wird nichts geschrieben: eine zweite Erklärung über denselben Zeitraum wäre " +
                "keine Berichtigung, sondern eine unabhängige Zeile daneben, und beide sind nach " +
                "§ 146 AO nie wieder entfernbar. Bauen Sie den Bericht neu auf; danach sehen Sie, " +
                "was inzwischen vorliegt.");
        }

        // Same success result as in `DarfFestschreiben`, so callers can treat both outcomes alike.
        return new EuerFestschreibungsErgebnis { Hindernis = EuerFestschreibungsHindernis.Keines, Grund = "Der Bericht kann festgeschrieben werden." };
    }

    /// <summary>
    /// Die Zeitraumzeile der Rückfrage vor dem Festschreiben. Das Wirtschaftsjahr
    /// bemisst sich am Stichtag.
    /// </summary>
    public static string ZeitraumZeileFuerDieRueckfrage(System.DateTime von, System.DateTime bis, WirtschaftsjahrAufloesung wirtschaftsjahr)
    {
        // The year shown is the fiscal year of the end date, matching the year `Baue` writes into
        // the header.
        var jahr = EuerPeriode.AusStichtag(bis, wirtschaftsjahr.BeginnMonat).Wirtschaftsjahr;
        // Invariant culture keeps this text independent of the machine's current culture.
        return string.Create(CultureInfo.InvariantCulture, $"Festgeschrieben wird der Zeitraum {von.Date:dd.MM.yyyy} bis {bis.Date:dd.MM.yyyy} (Wirtschaftsjahr {jahr}).");
    }

    /// <summary>
    /// Der Befund zugleich mit der Ausnahme, die er anbietet.
    /// </summary>
    private static string ZeitraumGrund(System.DateTime von, System.DateTime bis, WirtschaftsjahrAufloesung wirtschaftsjahr)
    {
        var fuerZeitraum = string.Create(CultureInfo.InvariantCulture, $"{von.Date:dd.MM.yyyy} bis {bis.Date:dd.MM.yyyy}");
        var beginn = EuerWirtschaftsjahrVorbehalt.MonatsNameOeffentlich(wirtschaftsjahr.BeginnMonat);
        // Fiscal years of the start date and the end date are compared to choose between two
        // texts. If they are equal, the period is shorter than one fiscal year and the text
        // includes the short fiscal year caveat; if they differ, the period crosses a fiscal year
        // boundary.
        var jahrEins = EuerPeriode.AusStichtag(von, wirtschaftsjahr.BeginnMonat).Wirtschaftsjahr;
        var jahrZwei = EuerPeriode.AusStichtag(bis, wirtschaftsjahr.BeginnMonat).Wirtschaftsjahr;
        var vorAbschnitt = jahrEins == jahrZwei
            ? $"eine Feststellung über einen kürzeren Zeitraum ist nach § 146 AO nie wieder änderbar, und ein späterer Jahresbericht findet sie nicht einmal — er meldet dann „es liegt keine Feststellung vor“, obwohl eine existiert. {RumpfwirtschaftsjahrVorbehalt} "
            : $"dieser Zeitraum läuft über die Grenze zwischen zwei Wirtschaftsjahren hinweg und ist damit keines von beiden. Eine Feststellung darüber wäre nach § 146 AO nie wieder änderbar und ließe sich keinem Jahrgang zuordnen. Bauen Sie je Wirtschaftsjahr einen eigenen Bericht. ";

        // Der Bereichsmodus ist als Ausweg nur dann einer, wenn der
        // Wirtschaftsjahresbeginn gelesen wurde; sonst schneidet er mit demselben
        // Rückfall und liefert das Kalenderjahr.
        var ausweg = wirtschaftsjahr.Befund == WirtschaftsjahrBefund.Aufgeloest
            ? AuswegUeberDenBereichsmodus
            : "Der Bereichsmodus für das Wirtschaftsjahr — der vierte und letzte Eintrag der Bereichsauswahl oben im Fenster — schneidet mit DEMSELBEN Rückfall und liefert deshalb das Kalenderjahr. Ob das Ihr Wirtschaftsjahr ist, kann dieses Programm nicht sagen: klären Sie zuerst den Beginnmonat, sonst schreiben Sie eine Erklärung über ein Jahr fest, das Ihr Betrieb möglicherweise gar nicht hat.";

        // The message order is: the finding with both dates, the assumed begin month and its
        // source from `Herkunftssatz`, the case-specific section, the correction caveat, and
        // finally the way out.
        return $"Dieser Bericht umfasst kein volles Wirtschaftsjahr: {fuerZeitraum}. Gerechnet " +
               $"wurde mit einem Wirtschaftsjahr ab 1. {beginn} (§ 4a EStG), das zwölf " +
               $"Monate läuft — {EuerWirtschaftsjahrBereich.Herkunftssatz(wirtschaftsjahr)}. " +
               "Die EÜR nach § 4 Abs. 3 EStG ist eine Jahresrechnung: " + vorAbschnitt +
               BerichtigungsVorbehalt + " " + ausweg;
    }

    /// <summary>
    /// Leaves `FehlendesRecht` unset; only the rights check fills it.
    /// </summary>
    private static EuerFestschreibungsErgebnis Nein(EuerFestschreibungsHindernis hindernis, string grund) =>
        new() { Hindernis = hindernis, Grund = grund };
}
