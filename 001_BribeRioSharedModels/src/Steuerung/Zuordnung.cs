using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// Art einer Zuordnung: eine Zuordnung oder ihre Rücknahme.
public static class ZuordnungsArt
{
    public const string Zuordnung = "zuordnung";
    public const string Ruecknahme = "ruecknahme";

    /// <summary>
    /// An empty or null kind is valid here because Normal maps it to Zuordnung. Matching is exact
    /// and case-sensitive, so "Zuordnung" with a capital is rejected.
    /// </summary>
    public static bool IstGueltig(string art)
    {
        return string.IsNullOrEmpty(art)
            || art == Zuordnung
            || art == Ruecknahme;
    }

    /// Eine leere Art zählt als Zuordnung.
    public static string Normal(string art)
    {
        return string.IsNullOrEmpty(art) ? Zuordnung : art;
    }
}

/// Herkunft eines Vorschlags.
public static class ZuordnungsQuelle
{
    public const string Ki = "ki";
    public const string Engine = "engine";
    public const string Regel = "regel";
    public const string Anwender = "anwender";

    /// <summary>
    /// Unlike the kind, a source has no empty default: null or empty is invalid. Matching is
    /// case-sensitive.
    /// </summary>
    public static bool IstGueltig(string quelle)
    {
        return quelle == Ki
            || quelle == Engine
            || quelle == Regel
            || quelle == Anwender;
    }
}

/// Ein Zuordnungsziel: ein Posten, auf den ein Betrag verteilt wird, mit
/// seinem offenen Betrag vor und nach der Zuordnung.
public sealed record ZuordnungsZiel
{
    public string Art { get; init; } = "beleg";
    public long Id { get; init; }
    public string Nummer { get; init; } = "";
    public string Partner { get; init; } = "";
    public decimal Betrag { get; init; }
    public string Verteilungsart { get; init; } = "zahlung";
    public decimal OffenVorher { get; init; }
    public decimal OffenNachher { get; init; }
    public decimal Skonto { get; init; }
}

/// Ein verbleibender Differenzbetrag mit seiner Klasse.
public sealed record ZuordnungsDifferenz(decimal Betrag, string Klasse);

/// Der Anteil einer einzelnen Verkaufsrechnung an einer Auszahlung.
public sealed record ZuordnungsVerkauf
{
    public long RechnungId { get; init; }
    /// <summary>
    /// This string has no default, unlike the other strings here, so it is null unless it is set.
    /// </summary>
    public string Kennung { get; init; }
    public decimal Brutto { get; init; }
    public decimal Gebuehr { get; init; }
    public decimal Erstattung { get; init; }
    public decimal Anteil { get; init; }
}

/// Zusammenhang einer einzelnen Auszahlung mit ihren Verkäufen: Dienst,
/// Abrechnungsregel und die Aufteilung in Beträge, Gebühren, Erstattungen
/// und Einbehalte.
public sealed record ZuordnungsAuszahlung
{
    public string Dienst { get; init; } = "";
    public string Regel { get; init; } = "";
    public decimal Brutto { get; init; }
    public decimal Gebuehren { get; init; }
    public decimal Erstattungen { get; init; }
    public decimal Einbehalte { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two payouts with equal sales in
    /// different list instances are not equal.
    /// </summary>
    public IReadOnlyList<ZuordnungsVerkauf> Verkaeufe { get; init; } = Array.Empty<ZuordnungsVerkauf>();
}

/// Eine andere Möglichkeit der Aufteilung.
public sealed record ZuordnungsAlternative
{
    public IReadOnlyList<long> Ids { get; init; } = Array.Empty<long>();
    public string Text { get; init; } = "";
    public int? Punkte { get; init; }
}
