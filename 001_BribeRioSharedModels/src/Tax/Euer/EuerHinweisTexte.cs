/*
 * Turns each EuerHinweisGrund value into one fixed German sentence that explains the finding in
 * plain words. Satz is a pure lookup with no state and no order of calls: a switch expression in
 * which each named case returns its own string literal. The texts hold no placeholders, so a
 * sentence never carries the amount, date or document it refers to. Any value without its own case
 * falls through to the last case, which returns the enum's ToString form instead of throwing.
 */
namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Klartext zu jedem <see cref="EuerHinweisGrund"/>.
/// </summary>
public static class EuerHinweisTexte
{
    /// <summary>
    /// Each arm returns a constant, so the same reason always gives the same text; for example,
    /// EuerHinweisGrund.KeinBelegtyp gives "Kein Belegtyp gesetzt — weder als Einnahme noch als
    /// Ausgabe gezählt". The discard arm keeps the switch total. A member added to the enum without
    /// an arm here still compiles and shows its identifier, such as "KeinBelegtyp", instead of a
    /// sentence. A cast integer with no named member shows as its number. Quotation marks inside a
    /// text are escaped as \" so the literal stays intact.
    /// </summary>
    public static string Satz(EuerHinweisGrund grund) => grund switch
    {
        EuerHinweisGrund.BezahltOhneZahlungsdatum =>
            "Gilt als bezahlt, trägt aber kein Zahlungsdatum — fällt aus jedem Zeitraum heraus",

        EuerHinweisGrund.KeinBelegtyp =>
            "Kein Belegtyp gesetzt — weder als Einnahme noch als Ausgabe gezählt",

        EuerHinweisGrund.AbschreibungNichtGerechnet =>
            "Als Abschreibung gekennzeichnet — eine AfA wird daraus noch nicht gerechnet",

        EuerHinweisGrund.MoeglicheSteuerzahlungNichtGekennzeichnet =>
            "Sieht nach einer Zahlung ans Finanzamt aus, ist aber nicht als Steuer gekennzeichnet",

        EuerHinweisGrund.EinnahmenseiteNichtGeladen =>
            "Die Ausgangsrechnungen konnten nicht geladen werden — die Einnahmenseite ist unvollständig",

        EuerHinweisGrund.ZahlungenNichtImLedger =>
            "Zahlungen aus der Erfassung sind noch nicht im Zahlungsledger — dieser Bericht ist unvollständig",

        EuerHinweisGrund.ZahlungOhneForderung =>
            "Geld ist geflossen, hängt aber an keiner Rechnung und an keinem Beleg — es wird weder als Einnahme noch als Ausgabe gezählt",

        EuerHinweisGrund.GebuehrNichtGerechnet =>
            "Einbehalt eines Zahlungsdienstleisters — fachlich eine Betriebsausgabe, deren Vorsteueranteil dieses Modul noch nicht ermittelt",

        EuerHinweisGrund.KleinunternehmerMitAusgangsumsatzsteuer =>
            "Die Einnahme enthält Umsatzsteuer, während am Zahlungstag Kleinunternehmerstatus gilt. Leistungszeitpunkt, früheren Steuerstatus und einen möglichen Steuerausweis nach § 14c UStG klären. Die Zahlung wird bis zur Klärung keiner EÜR-Zeile zugeordnet; der Gewinn bleibt offen",

        EuerHinweisGrund.SteuerstatusUnbekannt =>
            "Der Umsatzsteuerstatus der Firma ist für den Zahlungstag nicht ermittelbar — ohne ihn lässt sich nicht entscheiden, ob Vorsteuer abziehbar ist. Der Unterschied beträgt beim Wareneinkauf 19 % der Betriebsausgabe; der Gewinn bleibt deshalb offen",

        EuerHinweisGrund.MoeglicherDoppelbeleg =>
            "Zu dieser Rechnung wurde ein Beleg mit derselben Nummer und demselben Bruttobetrag übersprungen, um sie nicht doppelt zu zählen. Weil dem Beleg die Verknüpfung zur Rechnung fehlt, ist das eine Vermutung — bitte prüfen",

        EuerHinweisGrund.KomponentenGehenNichtAuf =>
            "Die steuerlichen Bestandteile dieser Zahlung ergeben nicht ihren Betrag. Das ist ein Programmfehler, kein Datenfehler — die Summe wäre falsch und wird deshalb nicht ausgewiesen. Bitte melden",

        EuerHinweisGrund.ForderungsbetraegeUnstimmig =>
            "Netto, Umsatzsteuer und Brutto passen an dieser Rechnung nicht zusammen. Eine Zahlung wird im Verhältnis dieser Beträge aufgeteilt — die Aufteilung ist deshalb unzuverlässig, der gezahlte Betrag selbst dagegen unstrittig",

        EuerHinweisGrund.LedgerNichtLesbarKopffeldWeg =>
            "Das Zahlungsledger war nicht lesbar — gerechnet wurde aus den Rechnungs- und Belegköpfen. Dieselbe Periode kann daraus eine ANDERE Zahl ergeben; Teilzahlungen fallen hier nicht in ihr eigenes Jahr",

        EuerHinweisGrund.SpiegelfehlerNachgeholt =>
            "Beim Aufbau dieses Berichts wurden liegen gebliebene Zahlungen ins Zahlungsledger nachgetragen. Ein kurz zuvor gedruckter Bericht desselben Zeitraums kann deshalb eine andere Zahl zeigen",

        EuerHinweisGrund.SteuerstatusAusStammdatenAbgeleitet =>
            "Für den Zahlungstag ist kein Umsatzsteuerstatus hinterlegt — gerechnet wurde mit der Angabe aus den Firmenstammdaten. Diese kennt keinen Gültigkeitszeitraum und kann für zurückliegende Jahre falsch sein",

        EuerHinweisGrund.AnlagegutOhneAfaRechnung =>
            "Als Wirtschaftsgut gekennzeichnet, aber ohne Eintrag im Anlagenregister — deshalb in voller Höhe im Zahlungsjahr als Betriebsausgabe abgezogen. Anschaffungskosten eines Anlageguts sind über die Nutzungsdauer zu verteilen (§ 4 Abs. 3 Satz 3 EStG, § 7 EStG) — der Gewinn des Kaufjahres wäre so zu niedrig und bleibt deshalb offen. Bitte das Anlagegut im Anlagenregister erfassen oder prüfen, ob der Haken zu Recht gesetzt ist",

        EuerHinweisGrund.AnlagegutNichtRechenbar =>
            "Für Einträge im Anlagenregister konnte keine Abschreibung gerechnet werden — sie sind abgegangen, nutzen ein anderes Abschreibungsverfahren oder es fehlen Angaben (Nutzungsdauer, betrieblicher Anteil). Die Jahresscheibe dieser Anlagegüter fehlt in diesem Bericht; der Gewinn ist insoweit zu hoch. Bitte im Anlagenregister prüfen",

        EuerHinweisGrund.AnlagenregisterNichtLesbar =>
            "Das Anlagenregister war nicht lesbar — dieser Bericht enthält keine einzige Abschreibung. Die Jahresscheiben früher gekaufter Anlagegüter fehlen; der Gewinn ist insoweit zu hoch",

        EuerHinweisGrund.AnlagegutNichtVollNeutralisiert =>
            "Für Anlagegüter wurde in diesem Zeitraum weniger bezahlt, als ihre Anschaffung ausmacht — eine Rate steht vermutlich noch aus. Die Abschreibung läuft zu Recht trotzdem: sie hängt an der Anschaffung, nicht an der Zahlung (§ 4 Abs. 3 EStG). Bitte prüfen, ob wirklich noch etwas offen ist",

        EuerHinweisGrund.AnlagegutUeberNeutralisiert =>
            "Für Anlagegüter wurde mehr aus dem Gewinn herausgerechnet, als ihre Anschaffungskosten ausmachen. Entweder hängen an dem Kaufbeleg Zahlungen, die nicht zur Anschaffung gehören, oder die Anschaffungskosten im Anlagenregister sind zu niedrig erfasst. Der Gewinn wäre so zu hoch und bleibt deshalb offen",

        EuerHinweisGrund.AnlagegutKommtAlsGwgInBetracht =>
            "Für Anlagegüter unterhalb der Grenze für geringwertige Wirtschaftsgüter wäre statt der Verteilung ein Sofortabzug im Anschaffungsjahr möglich (§ 6 Abs. 2 EStG). Das ist ein Wahlrecht und setzt voraus, dass das Wirtschaftsgut selbständig nutzbar, beweglich und abnutzbar ist — das kann das Programm nicht feststellen. Die ausgewiesene Abschreibung ist richtig; wer den Sofortabzug will, wählt ihn im Anlagenregister",

        EuerHinweisGrund.AfaGrenzeNichtHinterlegt =>
            "Für den Abschreibungsbeginn von Anlagegütern ist die nötige Betragsgrenze oder Auflösungsdauer nicht hinterlegt — für sie wurde deshalb keine Abschreibung gerechnet, statt einen Wert anzunehmen. Die Jahresscheibe dieser Anlagegüter fehlt in diesem Bericht; der Gewinn ist insoweit zu hoch",

        EuerHinweisGrund.SammelpostenJahreswahlWidersprochen =>
            "In einem Wirtschaftsjahr ist ein Teil der Anlagegüter im Sammelpostenband als Sammelposten erfasst, ein anderer nicht. Der Sammelposten ist eine Wahl für das ganze Jahr (§ 6 Abs. 2a EStG): wird er gewählt, gilt er für alle Wirtschaftsgüter dieses Jahres im Band. Es wurde deshalb kein Sammelposten gebildet — eine Auswahl zu treffen hieße, die Wahl an Ihrer Stelle zu fällen. Bitte die Methode dieser Anlagegüter im Anlagenregister vereinheitlichen",

        EuerHinweisGrund.SammelpostenAusserhalbDesBandes =>
            "Anlagegüter sind als Sammelposten erfasst, ihre Anschaffungskosten liegen aber außerhalb des Sammelpostenbandes (§ 6 Abs. 2a EStG). Sie über fünf Jahre aufzulösen wäre eine andere Behandlung als die Abschreibung über die betriebsgewöhnliche Nutzungsdauer — es wurde deshalb nichts gerechnet. Bitte im Anlagenregister prüfen",

        EuerHinweisGrund.AnlagenabgangErloesNichtZerlegt =>
            "Der Veräußerungserlös aus einem Anlagenabgang ist in voller Höhe als Betriebseinnahme angesetzt, aber NICHT in Erlös und Umsatzsteuer zerlegt — das Anlagenregister führt dafür weder einen Steuersatz noch den Umsatzsteuerstatus zum Abgangstag. Die Umsatzsteuerschuld dieses Berichts enthält den Verkauf deshalb nicht. Ist derselbe Verkauf zusätzlich als Ausgangsrechnung erfasst, wird er doppelt gezählt — bitte prüfen",

        EuerHinweisGrund.ZehnTageRegelOhneWirtschaftlichesJahr =>
            "Für die regelmäßig wiederkehrende Zahlung fehlt das wirtschaftliche Kalenderjahr. Unter Jahreszuordnung am Beleg ergänzen; die betroffenen Jahresformulare bleiben bis dahin offen",

        EuerHinweisGrund.ZehnTageRegelWirtschaftlichesJahrUngueltig =>
            "Das erfasste wirtschaftliche Kalenderjahr ist ungültig. Ein gültiges Kalenderjahr am Beleg angeben",

        EuerHinweisGrund.ZehnTageRegelOhneGesetzlicheFaelligkeit =>
            "Für die Steuerzahlung fehlt die ursprüngliche gesetzliche Fälligkeit vor einer möglichen Wochenend- oder Feiertagsverlängerung. Den belegten Termin am Beleg ergänzen",

        EuerHinweisGrund.VorsteuerAufteilungUnvollstaendig =>
            "Für die gemischte Ausgabe fehlen der betriebliche Kostenanteil oder der abziehbare Anteil innerhalb der betrieblichen Vorsteuer. Beide Prozentwerte am Beleg erfassen",

        EuerHinweisGrund.VorsteuerAufteilungUngueltig =>
            "Die Quoten der Vorsteueraufteilung müssen zwischen 0 und 100 Prozent liegen und dürfen höchstens vier Nachkommastellen haben. Die Ausgabe wird bis zur Korrektur nicht geschätzt",

        EuerHinweisGrund.VorsteuerAufteilungOhneNachweis =>
            "Die Vorsteueraufteilung benötigt einen Nachweis oder eine nachvollziehbare Begründung am Beleg",

        EuerHinweisGrund.VorsteuerGegenstandsgrenzeUngeklaert =>
            "Bei einer Gegenstandslieferung mit weniger als zehn Prozent betrieblicher Nutzung besteht kein Vorsteuerabzug. Handelt es sich um eine sonstige Leistung, diese ausdrücklich am Beleg bestätigen und die Quote belegen",

        EuerHinweisGrund.SteuerangabenMehrdeutig =>
            "Mehrere oder nicht eindeutig verknüpfte Eingangsbelege enthalten Steuerangaben zu dieser Ausgangsrechnung. Den Belegbezug und die steuerlichen Angaben eindeutig klären",

        EuerHinweisGrund.GemischtGenutzteAnlageUngeklaert =>
            "Die gemischt genutzte Anlage benötigt eine gesonderte Prüfung der Zuordnung zum Betriebsvermögen, der Anschaffungskosten einschließlich nicht abziehbarer Umsatzsteuer und der privaten Nutzung. Eine Nutzungsquote ersetzt keinen Eigentumsanteil; der automatische Übertrag bleibt offen",

        EuerHinweisGrund.AnlageSteuerdatenUngeklaert =>
            "Die steuerlichen Angaben zu einem Anlagegut sind unvollständig oder nicht geklärt. Die davon abhängigen Beträge (Nutzung, Privatanteil, Aufteilung) werden nicht automatisch gerechnet; der Bericht ist insoweit offen. Den genannten Punkt am Anlagegut im Anlagenregister klären",

        EuerHinweisGrund.ZehnTageRegelOhneFaelligkeit =>
            "Regelmäßig wiederkehrende Zahlung kurz um den Jahreswechsel, aber ohne Fälligkeitsdatum — sie wurde deshalb NICHT in das Jahr ihrer wirtschaftlichen Zugehörigkeit verschoben. § 11 Abs. 1 Satz 2 bzw. Abs. 2 Satz 2 EStG setzt voraus, dass die Zahlung in diesem Zeitraum auch fällig war; ohne die Frist lässt sich das nicht entscheiden und wird nicht geraten. Bitte die Zahlungsfrist am Beleg nachtragen",

        EuerHinweisGrund.ZehnTageGrenzeNichtHinterlegt =>
            "Für den Zahlungstag ist nicht hinterlegt, wie viele Tage „kurze Zeit\" im Sinne des § 11 EStG sind — es wurde deshalb keine Zahlung in ein anderes Jahr verschoben und ausdrücklich kein Vorgabewert eingesetzt. Ein geratener Wert wäre im Bericht nicht von einem geprüften zu unterscheiden",

        EuerHinweisGrund.ZahlungAufSpiegelbelegOhneDeckung =>
            "Die Zahlung hängt am Spiegelbeleg einer Ausgangsrechnung, und im Berichtszeitraum trägt die Rechnung selbst nicht denselben Betrag an Zahlungen. Der Spiegelbeleg wird übersprungen, damit keine Einnahme doppelt zählt — hier deckt die Rechnungsseite aber nicht, und die Differenz würde sonst spurlos aus dem Gewinn verschwinden. Bitte die Zahlungen an der Ausgangsrechnung prüfen; sie können auch in einem anderen Zeitraum liegen oder ohne Zahlungsdatum erfasst sein",

        EuerHinweisGrund.ZahlungAufStorniertemDokument =>
            "Geld ist geflossen, das zugehörige Dokument ist aber storniert. Ob der Betrag erstattet, als Anzahlung stehen gelassen oder auf eine Ersatzrechnung umgebucht wurde, sagt die Stornierung nicht — er wird deshalb weder als Einnahme noch als Ausgabe gezählt. Bitte den Vorgang klären",

        EuerHinweisGrund.ZahlungAufStorniertemBeleg =>
            "Geld ist geflossen, der zugehörige Eingangsbeleg ist aber storniert oder archiviert. Ob der Betrag trotzdem Betriebsausgabe ist, entscheidet der Zustand des Belegs nicht — er wird deshalb nicht gezählt. Bitte den Vorgang klären",

        EuerHinweisGrund.ZahlungAufNichtGerechneterBelegart =>
            "Geld ist geflossen, das zugehörige Dokument hat aber eine Belegart, aus der dieser Bericht keine Einnahme rechnet — gezählt werden nur Rechnung, Gutschrift und Rechnungskorrektur. Der Betrag bleibt deshalb offen, statt unter einer ungeprüften Annahme in den Gewinn zu gehen",

        EuerHinweisGrund.ZahlungAufEntwurfsdokument =>
            "Geld ist geflossen, das zugehörige Dokument steht aber noch im Status Entwurf. Ein Entwurf trägt keine verbindlichen Beträge — der Zufluss wird deshalb nicht gezählt. Bitte das Dokument fertigstellen",

        EuerHinweisGrund.ZuordnungsartNichtGerechnet =>
            "Die Zahlungszuordnung hat eine Art, deren steuerliche Wirkung dieser Bericht noch nicht kennt — etwa einen Skontoabzug. Sie wird deshalb nicht gerechnet, statt sie als vollen Zufluss samt Steueranteil zu buchen",

        EuerHinweisGrund.BelegtypNichtEingeordnet =>
            "Der Belegtyp ist gesetzt, wird von dieser Auswertung aber nicht eingeordnet — der Beleg zählt deshalb weder als Einnahme noch als Ausgabe. Bitte den Belegtyp prüfen",

        EuerHinweisGrund.KontierungNichtAufloesbar =>
            "Die Kontierung dieses Belegs lässt sich im Kontenrahmen der Firma nicht zweifelsfrei bestimmen — die Ausgabe ist in voller Höhe berücksichtigt, steht aber unter den sonstigen Betriebsausgaben statt in ihrer eigenen Zeile. Häufigste Ursache: die Beschriftung stammt aus dem anderen Kontenrahmen (SKR03/SKR04)",

        EuerHinweisGrund.KontierungNichtAufloesbarAnlageverdacht =>
            "Die Kontierung dieses Belegs lässt sich im Kontenrahmen der Firma nicht zweifelsfrei bestimmen — ihre Kontonummer benennt aber in einem der beiden Kontenrahmen (SKR03/SKR04) ein Konto des Anlagevermögens oder der Sofortabschreibung geringwertiger Wirtschaftsgüter. Der Beleg ist nicht als Wirtschaftsgut erfasst und wird deshalb in voller Höhe im Zahlungsjahr abgezogen; handelt es sich um ein Anlagegut, wäre nach § 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG über die Nutzungsdauer zu verteilen. Häufigste Ursache: die Beschriftung stammt aus dem anderen Kontenrahmen. Bitte prüfen: die Kontierung ist ein Hinweis, kein Nachweis",

        EuerHinweisGrund.AnlagekontoOhneWirtschaftsgut =>
            "Dieser Beleg ist auf ein Konto des Anlagevermögens kontiert, aber nicht als Wirtschaftsgut erfasst. Sein Nettobetrag übersteigt die Grenze für geringwertige Wirtschaftsgüter nicht. Der volle Abzug im Zahlungsjahr ist deshalb nur richtig, wenn das Wirtschaftsgut selbständig nutzbar, beweglich und abnutzbar ist und nach § 6 Abs. 2 EStG sofort abgezogen werden soll; oberhalb der dort genannten Wertgrenze verlangen § 6 Abs. 2 Satz 4 und 5 EStG dafür ein besonderes, laufend zu führendes Verzeichnis, wenn die Angaben nicht aus der Buchführung ersichtlich sind. Andernfalls gehört es ins Anlagenregister und wird nach § 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG über die Nutzungsdauer verteilt. Bitte prüfen: die Kontierung ist ein Hinweis, kein Nachweis",

        EuerHinweisGrund.AnlagekontoOhneWirtschaftsgutUeberGwgGrenze =>
            "Dieser Beleg ist auf ein Konto des Anlagevermögens kontiert, aber nicht als Wirtschaftsgut erfasst, und sein Nettobetrag übersteigt die Grenze für geringwertige Wirtschaftsgüter (oder die Grenze ist für den Erwerbstag nicht bestimmbar). Ein Wirtschaftsgut über dieser Grenze darf nicht in voller Höhe im Zahlungsjahr abgezogen werden, sondern ist nach § 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG über die Nutzungsdauer zu verteilen oder, soweit das Gesetz es zulässt und für das Wirtschaftsjahr so gewählt ist, in einen Sammelposten nach § 6 Abs. 2a EStG einzustellen. Bitte den Beleg als Wirtschaftsgut kennzeichnen und im Anlagenregister erfassen (mehrere Wirtschaftsgüter eines Belegs einzeln) oder die Kontierung berichtigen; bis dahin wird kein Gewinn ausgewiesen",

        EuerHinweisGrund.AnlagekontoGutschriftOhneWirtschaftsgut =>
            "Dieser Beleg ist eine Gutschrift auf einem Konto des Anlagevermögens und nicht als Wirtschaftsgut erfasst. Er mindert die Betriebsausgaben des Zahlungsjahres in voller Höhe. Gehört er zu einem Anlagegut, das im Anlagenregister steht (Rückgabe oder nachträglicher Preisnachlass), mindert er stattdessen dessen Anschaffungskosten und damit die Abschreibung; die Anschaffungskosten sind dann im Anlagenregister zu berichtigen. Bitte prüfen: die Kontierung ist ein Hinweis, kein Nachweis",

        EuerHinweisGrund.GwgKontoOhneWirtschaftsgut =>
            "Dieser Beleg ist auf ein Konto für die Sofortabschreibung geringwertiger Wirtschaftsgüter kontiert, aber nicht als Wirtschaftsgut erfasst. Der volle Abzug im Zahlungsjahr ist dort nach § 6 Abs. 2 EStG die vorgesehene Behandlung — sie setzt allerdings voraus, dass die Anschaffungskosten die dort genannte Betragsgrenze nicht übersteigen und das Wirtschaftsgut selbständig nutzbar, beweglich und abnutzbar ist; außerdem verlangt § 6 Abs. 2 Satz 4 EStG ein besonderes, laufend zu führendes Verzeichnis, soweit die Angaben nicht aus der Buchführung hervorgehen. Ohne Eintrag im Anlagenregister prüft dieser Bericht davon nichts. Bitte prüfen: die Kontierung ist ein Hinweis, kein Nachweis",

        EuerHinweisGrund.AbzugsbeschraenkungNichtGerechnet =>
            "Als beschränkt abziehbar nach § 4 Abs. 5 EStG gekennzeichnet — die Kürzung wird noch nicht gerechnet. Die Ausgabe ist deshalb in voller Höhe als Betriebsausgabe berücksichtigt; der Gewinn wäre so zu niedrig und bleibt deshalb offen. Die dafür maßgeblichen Sätze und Grenzen sind in diesem Programm nicht hinterlegt, und geraten wird hier nicht. Bitte die Kürzung außerhalb dieses Berichts ermitteln oder prüfen, ob die Kennzeichnung zu Recht gesetzt ist",

        EuerHinweisGrund.NichtAbziehbareAusgabeNichtNeutralisiert =>
            "Als nicht abziehbar nach § 4 Abs. 5 EStG gekennzeichnet — der Betrag ist trotzdem noch in voller Höhe als Betriebsausgabe enthalten. Dieses Programm kann ihn noch nicht aus der Gewinnermittlung herausnehmen; der Gewinn wäre so um den vollen Betrag zu niedrig und bleibt deshalb offen. Bitte außerhalb dieses Berichts berücksichtigen oder prüfen, ob die Kennzeichnung zu Recht gesetzt ist",

        EuerHinweisGrund.GeschenkegrenzeNichtPruefbar =>
            "Als Geschenk nach § 4 Abs. 5 EStG gekennzeichnet — die dort maßgebliche Grenze gilt je Empfänger und je Jahr und ist aus diesem Bericht nicht prüfbar. Er rechnet je Zahlung und Zeitraum, und zum Empfänger steht nur ein Name als freier Text: mehrere Geschenke an denselben Empfänger lassen sich damit weder sicher zusammenführen noch über das Jahr summieren. Eine belegweise Prüfung wäre geraten und sähe dabei geprüft aus. Bitte je Empfänger und Jahr außerhalb dieses Berichts zusammenstellen",

        EuerHinweisGrund.AbzugsbeschraenkungAmAnlagegutNichtGerechnet =>
            "Nach § 4 Abs. 5 EStG gekennzeichnet, und derselbe Beleg steht als Anlagegut im Anlagenregister — die Kürzung wird auch hier nicht gerechnet. Der Anschaffungsbetrag mindert den Gewinn nicht im Zahlungsjahr, sondern über die Abschreibung (§ 7 EStG); eine Kürzung gehört deshalb an deren Bemessungsgrundlage und nicht an diese Zahlung. Die dafür maßgeblichen Sätze und Grenzen sind in diesem Programm nicht hinterlegt, und geraten wird hier nicht — der Gewinn bleibt deshalb offen. Bitte die Anschaffungskosten außerhalb dieses Berichts berichtigen oder prüfen, ob die Kennzeichnung zu Recht gesetzt ist",

        EuerHinweisGrund.AnzahlungsbetragNichtBestimmbar =>
            "Bei dieser Abschlags- oder Schlussrechnung ist nicht bestimmbar, welchen Betrag sie tatsächlich fordert: die Abschlagsart fehlt oder ist unbekannt, oder der hinterlegte fällige Betrag ist 0,00 € bzw. höher als der Rechnungsbetrag. Gerechnet würde sonst mit dem Rechnungskopf — und der trägt bei der Abschlagsart „Einfach\" die volle Auftragssumme statt der Rate. Die Einnahme wäre dann um ein Vielfaches zu hoch; der Gewinn bleibt deshalb offen. Bitte die Abschlagsrechnung erneut erfassen oder den fälligen Betrag darin prüfen",

        EuerHinweisGrund.AnzahlungsZuflussNichtBestimmbar =>
            "Diese Abschlags- oder Schlussrechnung gilt als bezahlt, weil ihr RECHNUNGSKOPF gedeckt ist — gefordert hat sie aber nur einen Teil davon. Ausgewiesen ist hier der geforderte Betrag; wie viel davon tatsächlich zugeflossen ist, lässt sich aus den Rechnungsköpfen allein nicht bestimmen, und geraten wird nicht — der Gewinn bleibt deshalb offen. Sobald das Zahlungsledger auf dieser Datenbank vorliegt, rechnet der Bericht die Zahlung selbst und der Hinweis entfällt",

        EuerHinweisGrund.FeststellungRegeldrift =>
            "Der Regelstand, unter dem dieses Jahr festgeschrieben wurde, lässt sich nicht mehr herstellen — die benannte Regelversion ist nicht hinterlegt oder ihre Werte haben sich geändert. Was hier stehen würde, wäre unter ANDEREN Regeln gerechnet als die abgegebene Erklärung; der Gewinn bleibt deshalb offen",

        EuerHinweisGrund.FeststellungBestandsdriftOhneStorno =>
            "Diese Grundlage hat sich geändert, seit das Jahr festgeschrieben wurde — und die Änderung ist nirgends als Stornierung aufgezeichnet. Es gilt die heutige Rechnung; solange die Abweichung nicht durch eine berichtigte Festschreibung aufgelöst ist, bleibt der Gewinn offen",

        EuerHinweisGrund.FeststellungBestandsdriftMitStorno =>
            "Diese Grundlage hat sich seit der Festschreibung geändert; die Änderung ist als Stornierung aufgezeichnet und damit nachvollziehbar. Es gilt die heutige Rechnung — sie kann von der festgeschriebenen abweichen",

        EuerHinweisGrund.FeststellungNachzuegler =>
            "Diese Zahlung wurde nachträglich aus dem alten Zahlungsledger übernommen und lag bei der Festschreibung noch nicht vor. Das Geld ist nicht neu, die heutige Rechnung enthält es aber — sie kann deshalb von der festgeschriebenen abweichen",

        EuerHinweisGrund.FeststellungNichtPruefbar =>
            "Für diesen Zeitraum ist eine Festschreibung hinterlegt, aber ohne die Zeilen, auf die sie sich beruft. Ob die Grundlage noch dieselbe ist, lässt sich damit nicht prüfen",

        EuerHinweisGrund.FeststellungNurEinfuegenNichtGesichert =>
            "Auf dieser Datenbank ist nicht gesichert, dass Festschreibungen nur hinzugefügt und nie geändert werden können. Die Zahlen dieses Berichts sind davon unberührt; belastbar ist allein der NACHWEIS in geringerem Maße",

        EuerHinweisGrund.FeststellungRahmenWeichtAb =>
            "Seit der Festschreibung hat sich der Rahmen geändert, unter dem gerechnet wird — der Umsatzsteuerstatus oder der Beginn des Wirtschaftsjahres. Dieselben Grundlagen ergeben darunter eine andere Zahl (§ 19 UStG entscheidet über den Vorsteuerabzug); der Gewinn bleibt deshalb offen, bis eine berichtigte Festschreibung die Abweichung auflöst",

        EuerHinweisGrund.WirtschaftsjahrImZeitraumMehrdeutig =>
            "Für diesen Zeitraum sind mehrere Wirtschaftsjahre hinterlegt (§ 4a EStG). Geschnitten wurde mit dem Beginnmonat, der am Ende des Zeitraums galt — die Tage vor der Umstellung gehören aber unter den früheren. Bitte den Zeitraum auf ein einzelnes Wirtschaftsjahr eingrenzen",

        EuerHinweisGrund.WirtschaftsjahrWidersprichtDatevProfil =>
            "Der Wirtschaftsjahresbeginn dieses Berichts widerspricht dem, was unter Einstellungen → DATEV hinterlegt ist (§ 4a EStG). Gerechnet wurde mit der zeitabhängigen Angabe aus den Firmenstammdaten; der DATEV-Export schneidet daneben andere Perioden. Bitte die beiden angleichen",

        _ => grund.ToString()
    };
}
