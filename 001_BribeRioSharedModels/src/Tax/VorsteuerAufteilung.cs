namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Aufteilung einer Eingangsrechnung in einen betrieblichen, einen privaten und
/// einen nicht abziehbaren Vorsteueranteil.
/// </summary>
/// <remarks>
/// <para><c>vorsteuer = steuer × Anteil × Abzugsquote</c>. Alle Komponenten werden
/// kaufmaennisch auf Cent gerundet.</para>
/// </remarks>
public sealed class VorsteuerAufteilungErgebnis
{
    /// <summary>Fachlicher Einwand; bei <c>null</c> sind die Beträge berechnet.</summary>
    public EuerHinweisGrund? Fehler { get; init; }

    /// <summary>
    /// <c>true</c>, wenn die Beträge berechnet wurden.
    /// </summary>
    public bool IstBerechenbar => Fehler == null;

    /// <summary>Betrieblicher Bruttoanteil abzüglich der abziehbaren Vorsteuer.</summary>
    public decimal BetrieblicheKosten { get; init; }

    /// <summary>Abziehbare Vorsteuer. <c>0</c>, wenn der Vorsteuerabzug ausgeschlossen ist.</summary>
    public decimal AbziehbareVorsteuer { get; init; }

    /// <summary>Als nicht abziehbar fortgeführte betriebliche Steuersumme.</summary>
    public decimal NichtAbziehbareBetrieblicheUst { get; init; }

    /// <summary>Privater Bruttoanteil. Nicht als Betriebsausgabe zu buchen.</summary>
    public decimal Privatanteil { get; init; }
}

/// <summary>
/// Prüft und berechnet die Aufteilung einer Eingangsrechnung. Reine Funktion, ohne Datenbank.
/// </summary>
public static class VorsteuerAufteilung
{
    /// <summary>
    /// Prüft die beiden Anteile. Liegt einer der Werte außerhalb von 0–100,
    /// hat er mehr als vier Nachkommastellen, fehlt er teilweise oder fehlt der
    /// Nachweis, ist die Antwort ein Fehler.
    /// </summary>
    public static EuerHinweisGrund? Pruefe(
        decimal? betrieblicherAnteilProzent,
        decimal? vorsteuerAbzugBetrieblichProzent,
        string? nachweis,
        bool? istSonstigeLeistung = null,
        bool vorsteuerAbziehbar = true)
    {
        // Noch keiner ausgefüllt → normale Buchung ohne Hinweis.
        if (betrieblicherAnteilProzent == null && vorsteuerAbzugBetrieblichProzent == null)
        {
            // No split entered means the full amount is business use.
            return null;
        }

        // Genau einer von beiden ausgefüllt ist ebenfalls falsch.
        if (betrieblicherAnteilProzent == null || vorsteuerAbzugBetrieblichProzent == null)
        {
            return EuerHinweisGrund.VorsteuerAufteilungUnvollstaendig;
        }

        // Außerhalb 0–100 entsteht nachher eine negative Steuerkomponente.
        if (betrieblicherAnteilProzent < 0 || betrieblicherAnteilProzent > 100
            || vorsteuerAbzugBetrieblichProzent < 0 || vorsteuerAbzugBetrieblichProzent > 100)
        {
            return EuerHinweisGrund.VorsteuerAufteilungUngueltig;
        }

        // Höchstens vier Nachkommastellen.
        if (decimal.Round(betrieblicherAnteilProzent.Value, 4) != betrieblicherAnteilProzent.Value
            || decimal.Round(vorsteuerAbzugBetrieblichProzent.Value, 4) != vorsteuerAbzugBetrieblichProzent.Value)
        {
            // Round to four places differs from the value only for more digits. For example,
            // 33.33333 is rejected and 33.3333 is accepted.
            return EuerHinweisGrund.VorsteuerAufteilungUngueltig;
        }

        // Proof is only demanded once a split has been entered.
        if (string.IsNullOrWhiteSpace(nachweis))
        {
            return EuerHinweisGrund.VorsteuerAufteilungOhneNachweis;
        }

        // Betriebliche Nutzung unter 10 % mit Vorsteuerabzug ist zu klären,
        // außer bei sonstigen Leistungen.
        if (vorsteuerAbziehbar)
        {
            // Both bounds are exclusive: 0 % and exactly 10 % pass. A null istSonstigeLeistung
            // counts as not a service.
            var gemischt = betrieblicherAnteilProzent > 0 && betrieblicherAnteilProzent < 10;
            var abzugUngeklaert = vorsteuerAbzugBetrieblichProzent > 0;
            if (gemischt && abzugUngeklaert && istSonstigeLeistung != true)
            {
                return EuerHinweisGrund.VorsteuerGegenstandsgrenzeUngeklaert;
            }
        }

        return null; // alles plausibel und ausgefüllt
    }

    /// <summary>
    /// Rechnet die Aufteilung aus. Der Privatanteil wird hier ausdrücklich
    /// berechnet und in <see cref="VorsteuerAufteilungErgebnis.Privatanteil"/>
    /// geliefert, damit ein reiner Privatanteil nicht wie ein Anschaffungsbetrag
    /// behandelt wird.
    /// </summary>
    public static VorsteuerAufteilungErgebnis Berechne(
        decimal netto,
        decimal steuer,
        decimal brutto,
        decimal? betrieblicherAnteilProzent,
        decimal? vorsteuerAbzugBetrieblichProzent,
        string? nachweis,
        bool vorsteuerAbziehbar = true,
        bool? istSonstigeLeistung = null)
    {
        // Dieselbe Prüfung wie in Pruefe.
        var vorhandenerFehler = Pruefe(
            betrieblicherAnteilProzent,
            vorsteuerAbzugBetrieblichProzent,
            nachweis,
            istSonstigeLeistung,
            vorsteuerAbziehbar);
        if (vorhandenerFehler != null)
        {
            // On error, every amount stays 0, so IstBerechenbar must be checked before using them.
            return new VorsteuerAufteilungErgebnis { Fehler = vorhandenerFehler };
        }

        // The 100 % defaults only apply when both shares are null. Pruefe rejects a half-filled
        // pair.
        var anteil = (betrieblicherAnteilProzent ?? 100m) / 100m;
        // If tax is not deductible, the quota is zero whatever percentage was entered. The whole
        // business tax then stays in the costs.
        var abzugsquote = vorsteuerAbziehbar ? (vorsteuerAbzugBetrieblichProzent ?? 100m) / 100m : 0m;

        // Vorsteuer-Abzug nur auf den betrieblich genutzten Anteil.
        // Ohne Abzugsfähigkeit ist der Vorsteuerbetrag 0, der Rest bleibt
        // betriebliche Umsatzsteuer innerhalb der Aufwendung.

        var vorsteuerBetrieblich = Rund(steuer * anteil * abzugsquote);
        // This is the business share of the gross amount. Example: steuer 19, brutto 119, share 60
        // %, deduction 100 % gives vorsteuer 11.40, this 71.40, costs 60.00 and private 47.60.
        // With 50 % deduction, vorsteuer is 5.70, costs are 65.70 and the non-deductible part is
        // 5.70.
        var steuerBetrieblich = Rund(brutto * anteil);
        var betrieblicheKosten = steuerBetrieblich - vorsteuerBetrieblich;
        // Taken as a remainder, so the business and private gross shares always add up to brutto
        // exactly, with no rounding cent lost.
        var privatanteil = brutto - steuerBetrieblich;

        return new VorsteuerAufteilungErgebnis
        {
            BetrieblicheKosten = betrieblicheKosten,
            AbziehbareVorsteuer = vorsteuerBetrieblich,
            NichtAbziehbareBetrieblicheUst = Rund(steuer * anteil) - vorsteuerBetrieblich,
            Privatanteil = privatanteil,
        };
    }

    /// <summary>
    /// Kaufmännisch auf Cent runden.
    /// </summary>
    private static decimal Rund(decimal betrag) => Math.Round(betrag, 2, MidpointRounding.AwayFromZero);
}
