using System.Globalization;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Regeln der bestätigten Band-Zuordnung <c>Kontenschlüssel &lt;-&gt; Kontonummer</c> je
/// Kontenrahmen. Ein Schlüssel trägt in SKR03 und SKR04 eine
/// andere Nummer, deshalb gilt das Band nur, wenn sein erkennbarer Rahmen dem aktuell
/// eingestellten Rahmen entspricht, und nur für bestätigte Schlüssel. Offen bleibt:
/// setzt niemand die Ergänzung ein, ist das Band leer — formal unabhängig vom Import.
/// </summary>
public static class GegenkontoZuordnungRegeln
{
    /// <summary>
    /// Präfix der Schlüssel für Bankverbindungen (<c>Bankverbindung:&lt;id&gt;</c>) — Schlüssel
    /// ist die Kontoverbindung, nicht die Bank.
    /// </summary>
    public const string BankverbindungPraefix = "Bankverbindung:";

    /// <summary>
    /// Invariant culture keeps the key independent of the user's locale, e.g. id 42 gives
    /// "Bankverbindung:42". It must match the stored Schluessel apart from case and outer spaces.
    /// </summary>
    public static string Bankverbindung(int id) =>
        BankverbindungPraefix + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Kontenschlüssel der grundarten Art zum Geldkonto-Text (<c>BelegModel.Geldkonto</c>);
    /// ist der leer, fällt er auf die Zahlungsart zurück (Export/Kasse geben oft nur diese).
    /// </summary>
    public static string GeldkontoArt(string geldkonto, string zahlungsart = null)
    {
        var konto = (geldkonto ?? "").Trim();
        // The fallback to the payment type applies only when Geldkonto is empty. A non-empty but
        // unknown Geldkonto does not fall back and ends as null in the switch.
        if (konto.Length == 0) konto = (zahlungsart ?? "").Trim();
        if (konto.Length == 0) return null;
        // Returns the canonical spelling from Geldkonten, e.g. "paypal" gives "PayPal", so lookups
        // use the stored key form.
        var geld = Geldkonten.FirstOrDefault(g => string.Equals(g, konto, StringComparison.OrdinalIgnoreCase));
        if (geld is not null) return geld;
        // Only these payment-type words map to a base type. Anything else, including a card
        // payment, yields null and therefore no number.
        return konto.ToLowerInvariant() switch
        {
            "überweisung" or "ueberweisung" or "lastschrift" => "Bankkonto",
            "barzahlung" or "bar" => "Kasse",
            _ => null,
        };
    }

    /// <summary>
    /// Liefert den wirksamen Rahmen. Grundsätzlich gilt ein bestätigtes Band nur bei
    /// eindeutig erkennbarem gespeichertem Rahmen; hier ist der eingestellte Rahmen maßgeblich.
    /// </summary>
    public static string Rahmen(AppConfig config)
    {
        // Without a confirmed frame this returns null, and Nummer then rejects every key, so no
        // mapping applies until the frame is confirmed.
        if (config is null || !config.KontenrahmenBestaetigt) return null;
        return config.Kontenrahmen.ToString();
    }

    /// <summary>
    /// Sucht den bestätigten Zahlenwert eines Kontenschlüssels im Rahmen. Gibt null, wenn
    /// das Band fehlt, der Rahmen nicht erkennbar oder nicht der gewählte ist, der
    /// Schlüssel nicht bestätigt oder nicht eindeutig zuordenbar ist. Es gibt bewusst keinen
    /// Ersatzwert, die Regel bleibt unbesetzt und wird ausgewiesen.
    /// </summary>
    public static string Nummer(GegenkontoZuordnung zuordnung, string rahmen, string schluessel)
    {
        var band = zuordnung;
        if (band is null || string.IsNullOrWhiteSpace(rahmen) || string.IsNullOrWhiteSpace(schluessel)) return null;
        // A band confirmed under another frame yields nothing. Its entries stay untouched and
        // unused.
        if (!string.Equals((band.Kontenrahmen ?? "").Trim(), rahmen.Trim(), StringComparison.OrdinalIgnoreCase)) return null;
        // With duplicate keys the first match wins. If that entry's number is blank, the result is
        // null even when a later duplicate has a number.
        var nummer = (band.Eintraege ?? [])
            .FirstOrDefault(e => e is not null && string.Equals((e.Schluessel ?? "").Trim(), schluessel.Trim(), StringComparison.OrdinalIgnoreCase))
            ?.Kontonummer?.Trim();
        return string.IsNullOrEmpty(nummer) ? null : nummer;
    }

    /// <summary>
    /// Nummer zum geldkonto-Text eines Belegs im Rahmen des Mandanten — bestätigte
    /// Regelzeile der grundarten Art (15276/4, Falle 4: kein Ersatzwert).
    /// </summary>
    public static string NummerFuerGeldkonto(GegenkontoZuordnung zuordnung, string rahmen, string geldkonto, string zahlungsart) =>
        Nummer(zuordnung, rahmen, GeldkontoArt(geldkonto, zahlungsart));

    /// <summary>
    /// Nummer zur Bankverbindung im Rahmen des Mandanten: eigene Zeile <c>Bankverbindung:&lt;id&gt;</c>,
    /// beim Hauptkonto zusätzlich die Grundart <c>Bankkonto</c> (Rang 1). Null ohne bestätigten
    /// Eintrag (15276/4 Falle 4) — ohne Ersatzwert.
    /// </summary>
    public static string NummerFuerBankverbindung(GegenkontoZuordnung zuordnung, string rahmen, int bankverbindungId, bool istHauptkonto)
    {
        var nummer = Nummer(zuordnung, rahmen, Bankverbindung(bankverbindungId));
        // The account's own key ranks first. The "Bankkonto" base type is tried only for the main
        // account.
        if (nummer is not null) return nummer;
        return istHauptkonto ? Nummer(zuordnung, rahmen, "Bankkonto") : null;
    }

    /// <summary>Wahr, wenn der Beleg als bezahlt gilt (Flagge, sonst bezahlter Betrag erreicht den Belegbetrag).</summary>
    public static bool IstBezahlt(BelegModel beleg)
    {
        if (beleg is null) return false;
        var brutto = Math.Abs(beleg.Brutto);
        // Math.Abs lets negative gross amounts count as paid. With zero gross only the Bezahlt
        // flag can mark the document paid.
        return beleg.Bezahlt || (brutto > 0 && beleg.BezahltBetrag >= brutto);
    }

    /// <summary>
    /// Enthält eine Eingangssicht (Ausgabe) noch kein Gegenkonto? Ausgangssichten
    /// (RE/AR/GS) und stornierte Belege sind ausgeschlossen, obwohl auch Ausgaben
    /// ein Verbuchungskonto tragen können.
    /// </summary>
    public static GegenkontoZuordnungBefund Pruefe(BelegModel beleg, string nummer)
    {
        ArgumentNullException.ThrowIfNull(beleg);
        if (beleg.IstStorniert) return GegenkontoZuordnungBefund.Storniert;
        // A document without Belegtyp is treated as incoming.
        if (beleg.Belegtyp is { } typ && typ != Belegtyp.Ausgabe) return GegenkontoZuordnungBefund.KeineEingangsrechnung;
        // The order of checks fixes which finding is reported: cancelled beats type, and an
        // existing Gegenkonto beats unpaid.
        if (!string.IsNullOrWhiteSpace(beleg.Gegenkonto)) return GegenkontoZuordnungBefund.HatGegenkonto;
        if (!IstBezahlt(beleg)) return GegenkontoZuordnungBefund.NichtBezahlt;
        var wert = (nummer ?? "").Trim();
        if (wert.Length == 0) return GegenkontoZuordnungBefund.KeineZuordnung;
        // Only the leading digits of Sachkonto are compared, ordinally, e.g. "1200 Bank" against
        // "1200" gives GleichSachkonto.
        if (string.Equals(FuehrendeNummer(beleg.Sachkonto), wert, StringComparison.Ordinal)) return GegenkontoZuordnungBefund.GleichSachkonto;
        return GegenkontoZuordnungBefund.Anwendbar;
    }

    /// <summary>
    /// Setzt das Gegenkonto, wenn die Lage anwendbar ist, und meldet, ob sich etwas geändert hat.
    /// Die reinen Regeln bleiben frei von Hinweisen, Ereignissen und Orchestrierung.
    /// </summary>
    public static bool Ergaenze(BelegModel beleg, string nummer)
    {
        if (Pruefe(beleg, nummer) != GegenkontoZuordnungBefund.Anwendbar) return false;
        // nummer is never null here, because Pruefe returns KeineZuordnung for blank values.
        beleg.Gegenkonto = nummer.Trim();
        return true;
    }

    /// <summary>
    /// Merge-Konflikt lokal vs Datenbank (15276/4 Falle 1): die jüngere Anlage gewinnt
    /// (<see cref="GegenkontoZuordnung.Stand"/>).
    /// </summary>
    public static void BehalteNeuere(AppConfig ziel, AppConfig datenbank)
    {
        if (ziel is null || datenbank is null || ReferenceEquals(ziel, datenbank)) return;
        if (datenbank.GegenkontoZuordnung is not { } andere) return;
        // On equal Stand the local mapping stays. A missing local mapping is always replaced.
        if (ziel.GegenkontoZuordnung is { } eigen && eigen.Stand >= andere.Stand) return;
        // Stores a copy, so later edits on ziel never change the database-side object.
        ziel.GegenkontoZuordnung = Kopie(andere);
    }

    public static GegenkontoZuordnung Kopie(GegenkontoZuordnung zuordnung)
    {
        ArgumentNullException.ThrowIfNull(zuordnung);
        return new GegenkontoZuordnung
        {
            Stand = zuordnung.Stand,
            Kontenrahmen = zuordnung.Kontenrahmen,
            GeaendertAm = zuordnung.GeaendertAm,
            GeaendertVon = zuordnung.GeaendertVon,
            Eintraege = (zuordnung.Eintraege ?? [])
                .Where(e => e is not null)
                .Select(e => new GegenkontoZuordnungEintrag { Schluessel = e.Schluessel ?? "", Kontonummer = e.Kontonummer ?? "" })
                .ToList(),
        };
    }

    /// <summary>Führende Nummer eines Sachkontos ("6880 Reisekosten" → "6880").</summary>
    private static string FuehrendeNummer(string konto)
    {
        var wert = (konto ?? "").Trim();
        var i = 0;
        while (i < wert.Length && char.IsDigit(wert[i])) i++;
        // Text without a leading digit comes back whole, e.g. "Bank" stays "Bank".
        return i == 0 ? wert : wert[..i];
    }

    /// <summary>
    /// Feste Grundarten im Soll: Geld (<c>Bankkonto</c>/<c>Kasse</c>/<c>PayPal</c>/
    /// <c>Kreditkarte</c>/<c>Stripe</c>/<c>Revolut</c>).
    /// Bankverbindungen laufen als Schlüssel
    /// <c>Bankverbindung:&lt;id&gt;</c>. <c>Kreditkarte</c> ist bewusst Regelart, obwohl der
    /// Zahlungszweig Kreditkarte dafür <c>null</c> liefert: keine feste Buchhaltungsregel,
    /// sie steht nur im Soll bereit.
    /// </summary>
    public static IReadOnlyList<string> Geldkonten { get; } = ["Bankkonto", "Kasse", "PayPal", "Kreditkarte", "Stripe", "Revolut"];
}
