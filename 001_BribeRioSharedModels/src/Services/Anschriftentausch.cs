using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Eine Postanschrift ohne ihren namentlichen Teil. Name und Zusatz einer
/// Anschrift sind von der Adresse ganz unabhängig und werden deshalb nicht
/// hier, sondern beim Austausch jeweils an ihrem eigenen Ort belassen.
/// </summary>
/// <remarks>
/// Ein Wertetyp: zwei Anschriften sind gleich, wenn ihre vier Zeilen es sind.
/// Der fachliche Vergleich, der Schreibweise und Leerzeichen übergeht, ist
/// <see cref="GleichWie"/>.
/// </remarks>
public sealed record AnschriftOrt(string Strasse, string Plz, string Ort, string Land)
{
    /// <summary>Eine Anschrift, deren vier Felder leer sind.</summary>
    public static readonly AnschriftOrt Leer = new("", "", "", "");

    /// <summary>Die Rechnungsanschrift des Kunden.</summary>
    public static AnschriftOrt Rechnung(Kunde? kunde) =>
        kunde is null ? Leer : Neu(kunde.Strasse, kunde.PLZ, kunde.Ort, kunde.Land);

    /// <summary>Die geführte Lieferanschrift des Kunden; ohne Kunden liefert sie
    /// <see cref="Leer"/>.</summary>
    public static AnschriftOrt StammLieferung(Kunde? kunde) =>
        kunde is null
            ? Leer
            : Neu(kunde.LieferadresseStrasse, kunde.LieferadressePLZ, kunde.LieferadresseOrt, kunde.LieferadresseLand);

    /// <summary>Die vier Felder eines am Beleg festgehaltenen Lieferzweigs.</summary>
    public static AnschriftOrt Von(BelegLieferadresse? adresse) =>
        adresse is null ? Leer : Neu(adresse.Strasse, adresse.PLZ, adresse.Ort, adresse.Land);

    /// <summary>Die vier Felder einer Eintragung in der Anschriftenliste.</summary>
    public static AnschriftOrt Von(KundeLieferadresse? adresse) =>
        adresse is null ? Leer : Neu(adresse.Strasse, adresse.PLZ, adresse.Ort, adresse.Land);

    /// <summary>Eine Anschrift aus vier Eingaben: führende und folgende
    /// Leerzeichen fallen weg.</summary>
    public static AnschriftOrt Neu(string strasse, string plz, string ort, string land) =>
        new(Sauber(strasse), Sauber(plz), Sauber(ort), Sauber(land));

    /// <summary>True, wenn Straße, PLZ und Ort leer sind; eine solche Anschrift wird nicht benutzt.</summary>
    public bool IstLeer => Strasse.Length == 0 && Plz.Length == 0 && Ort.Length == 0;

    /// <summary>
    /// True bei gleichen Zeilen, unabhängig von Groß- und Kleinschreibung sowie
    /// von führenden, folgenden und mehrfachen Leerzeichen.
    /// </summary>
    public bool GleichWie(AnschriftOrt? andere) =>
        andere is not null
        && Norm(Strasse) == Norm(andere.Strasse)
        && Norm(Plz) == Norm(andere.Plz)
        && Norm(Ort) == Norm(andere.Ort)
        && Norm(Land) == Norm(andere.Land);

    /// <summary>Die vier Felder in einer Zeile, durch Komma getrennt; leere fallen weg.</summary>
    public string Einzeilig() =>
        string.Join(", ", new[] { Strasse, (Plz + " " + Ort).Trim(), Land }.Where(t => t.Length > 0));

    /// <summary>
    /// Null becomes an empty string, so every AnschriftOrt field is non-null and trimmed.
    /// </summary>
    internal static string Sauber(string? text) => (text ?? string.Empty).Trim();

    /// <summary>Die Zeile ohne Unterschiede in Leerzeichen und Schreibweise: Leerraum wird zu
    /// einfachen Leerzeichen zusammengezogen, das Ganze in Großbuchstaben.</summary>
    private static string Norm(string? text) =>
        string.Join(" ", (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .ToUpperInvariant();
}

/// <summary>Was geschieht, wenn die gezeigte Lieferanschrift zur Rechnung wird: die
/// Rechnung des Kunden tauscht mit ihr den Platz, und auf Wunsch wird die
/// bisherige Rechnung die stehende Lieferadresse.</summary>
/// <param name="StammLieferungMit">
/// true: Auch die stehende Lieferadresse des Kunden wird neu geschrieben; das
/// geschieht, wenn er bisher keine führte oder sie der gezeigten gleicht.
/// </param>
/// <param name="DauerhaftMoeglich">
/// true: Die stehende Lieferadresse wird mitgeschrieben und der Kunde ist
/// bereits gespeichert.
/// </param>
public sealed record AnschriftenTauschPlan(
    AnschriftOrt NeueRechnung,
    AnschriftOrt NeueLieferung,
    BelegLieferadresse NeueBelegLieferadresse,
    bool StammLieferungMit,
    bool DauerhaftMoeglich);

/// <summary>Plan und das Beschreiben eines Kunden mit ihm.</summary>
public static class AnschriftenTausch
{
    /// <summary>
    /// True, wenn ein Tausch etwas zu tauschen hat: Rechnung und gezeigte
    /// Anschrift sind beide nicht leer und voneinander verschieden.
    /// </summary>
    public static bool Moeglich(Kunde? kunde, BelegLieferadresse? gezeigt)
    {
        if (kunde is null || gezeigt is null)
            return false;
        var rechnung = AnschriftOrt.Rechnung(kunde);
        var geshowt = AnschriftOrt.Von(gezeigt);

        // IstLeer ignores Land, so an address holding only a country counts as empty. The
        // comparison ignores case and spacing, so "Hauptstr.  1" and "hauptstr. 1" match and no
        // swap is offered.
        return !rechnung.IstLeer && !geshowt.IstLeer && !rechnung.GleichWie(geshowt);
    }

    /// <summary>
    /// Der Plan aus der Rechnungsanschrift des Kunden und dem Belegzweig der
    /// gezeigten Anschrift.
    /// </summary>
    public static AnschriftenTauschPlan Plane(Kunde? kunde, BelegLieferadresse? gezeigt)
    {
        // Unlike Moeglich, which returns false for null input, Plane throws.
        if (kunde is null)
            throw new ArgumentNullException(nameof(kunde));
        if (gezeigt is null)
            throw new ArgumentNullException(nameof(gezeigt));

        // Plane changes nothing on the customer or the document. All three addresses are read from
        // their current state, and only Anwenden writes.
        var amKunden = AnschriftOrt.Rechnung(kunde);
        var amBeleg = AnschriftOrt.Von(gezeigt);
        var gewesen = AnschriftOrt.StammLieferung(kunde);

        // Die stehende Lieferung wird mitgeschrieben, wenn der Kunde selbst noch
        // nichts geführt hat, und ebenso, wenn das, was er führt, der gezeigten
        // Anschrift gleicht.
        var stammMit = gewesen.IstLeer || gewesen.GleichWie(amBeleg);

        // Der Belegzweig erhält die bisherige Rechnungsanschrift; Name, Zusatz
        // und USt-IdNr der gezeigten Anschrift bleiben stehen.
        var neueBeleg = new BelegLieferadresse
        {
            Name = AnschriftOrt.Sauber(gezeigt.Name),
            Zusatz = AnschriftOrt.Sauber(gezeigt.Zusatz),

            Strasse = amKunden.Strasse,
            PLZ = amKunden.Plz,
            Ort = amKunden.Ort,
            Land = amKunden.Land,

            UstIdNr = AnschriftOrt.Sauber(gezeigt.UstIdNr),
        };

        // DauerhaftMoeglich also needs a stored customer (ID above 0). An unsaved customer with ID
        // 0 gets false even when the delivery address is written along.
        return new AnschriftenTauschPlan(
            NeueRechnung: amBeleg,
            NeueLieferung: amKunden,
            NeueBelegLieferadresse: neueBeleg,
            StammLieferungMit: stammMit,
            DauerhaftMoeglich: stammMit && kunde.ID > 0);
    }

    /// <summary>Der Plan auf den Kunden geschrieben.</summary>
    public static void Anwenden(Kunde? ziel, AnschriftenTauschPlan? plan)
    {
        if (ziel is null || plan is null)
            return;

        // Capture the old invoice address before SetzeRechnung overwrites it. Read afterwards, it
        // would always equal NeueRechnung, so Bundesland would never be cleared.
        var rechnungVorher = AnschriftOrt.Rechnung(ziel);
        SetzeRechnung(ziel, plan.NeueRechnung);

        // Ändert sich die Rechnungsanschrift, passt das bisherige Bundesland
        // nicht mehr und wird geleert.
        if (!rechnungVorher.GleichWie(plan.NeueRechnung) && !string.IsNullOrEmpty(ziel.Bundesland))
            ziel.Bundesland = string.Empty;

        // Without StammLieferungMit, a differing delivery address the customer already has is left
        // as it stands.
        if (plan.StammLieferungMit)
            SetzeStammLieferung(ziel, plan.NeueLieferung);
    }

    /// <summary>
    /// Der Standardeintrag der Anschriftenliste, wenn er der bisher stehenden
    /// Lieferanschrift des Kunden gleicht und deshalb mit der neuen Lieferung
    /// mitgezogen werden soll; sonst null.
    /// </summary>
    public static KundeLieferadresse? ListenEintragZumMitziehen(
        IEnumerable<KundeLieferadresse>? liste, Kunde? stammVorher)
    {
        // Pass the customer as it was before Anwenden. When the delivery address was written
        // along, its delivery fields already hold the old invoice address, and the default entry
        // would no longer match.
        var neu = AnschriftOrt.StammLieferung(stammVorher);
        if (neu.IstLeer)
            return null;

        // Only the first default entry counts. Null elements are skipped, and a null list gives
        // null.
        var eintrag = liste?.FirstOrDefault(a => a is not null && a.IstStandard);
        if (eintrag is null)
            return null;

        return AnschriftOrt.Von(eintrag).GleichWie(neu) ? eintrag : null;
    }

    /// <summary>
    /// Ob eine neue Zeile in der Anschriftenliste angelegt werden soll: nur wenn
    /// die stehende Lieferung mitgeschrieben wird und die Liste noch keinen
    /// Standardeintrag hat.
    /// </summary>
    public static bool ListenEintragAnlegen(IEnumerable<KundeLieferadresse>? liste, AnschriftenTauschPlan? plan) =>
        plan is not null
        && plan.StammLieferungMit
        && !(liste?.Any(a => a is not null && a.IstStandard) ?? false);

    /// <summary>Die vier Felder der Anschrift auf den Eintrag geschrieben.</summary>
    public static void SetzeOrt(KundeLieferadresse? eintrag, AnschriftOrt? ort)
    {
        if (eintrag is null || ort is null)
            return;
        // Name and Zusatz of the entry are not touched; only the four address lines change.
        eintrag.Strasse = ort.Strasse;
        eintrag.PLZ = ort.Plz;
        eintrag.Ort = ort.Ort;
        eintrag.Land = ort.Land;
    }

    /// <summary>Die Rechnungsanschrift des Kunden wird mit der Anschrift überschrieben.</summary>
    internal static void SetzeRechnung(Kunde ziel, AnschriftOrt ort)
    {
        // Bundesland is not touched here. Anwenden clears it, and WendeAn sets it.
        ziel.Strasse = ort.Strasse;
        ziel.PLZ = ort.Plz;
        ziel.Ort = ort.Ort;
        ziel.Land = ort.Land;
    }

    /// <summary>Die stehende Lieferanschrift des Kunden wird mit der Anschrift überschrieben.</summary>
    internal static void SetzeStammLieferung(Kunde ziel, AnschriftOrt ort)
    {
        ziel.LieferadresseStrasse = ort.Strasse;
        ziel.LieferadressePLZ = ort.Plz;
        ziel.LieferadresseOrt = ort.Ort;
        ziel.LieferadresseLand = ort.Land;
    }
}

/// <summary>Die Anschriften, die ein Beleg selbst trägt, zusammengehalten,
/// damit Laden und Herstellen eines Belegs dieselben Werte verwenden.</summary>
/// <param name="Bundesland">
/// Das Bundesland, wie es der Kunde zur Rechnungsanschrift führte.
/// </param>
public sealed record BelegAnschriften(AnschriftOrt Rechnung, string Bundesland, AnschriftOrt? StammLieferung)
{
    /// <summary>
    /// Die Anschriften eines Kunden; die stehende Lieferanschrift nur auf Wunsch.
    /// </summary>
    public static BelegAnschriften Von(Kunde? belegKunde, bool mitStammLieferung) => new(
        AnschriftOrt.Rechnung(belegKunde),
        AnschriftOrt.Sauber(belegKunde?.Bundesland),
        mitStammLieferung ? AnschriftOrt.StammLieferung(belegKunde) : null);

    /// <summary>Eine Kopie des Kunden, auf die die Anschriften geschrieben sind;
    /// der übergebene Kunde bleibt unverändert.</summary>
    public Kunde AufKopie(Kunde stamm)
    {
        if (stamm is null)
            throw new ArgumentNullException(nameof(stamm));
        // Only the clone receives the addresses.
        var kopie = stamm.Clone();
        WendeAn(kopie);
        return kopie;
    }

    /// <summary>Die Anschriften auf den Kunden schreiben.</summary>
    public void WendeAn(Kunde? ziel)
    {
        if (ziel is null)
            return;
        AnschriftenTausch.SetzeRechnung(ziel, Rechnung);
        // Bundesland is always overwritten, even with an empty string. The delivery fields are
        // only written when a StammLieferung is carried.
        ziel.Bundesland = Bundesland;
        if (StammLieferung is not null)
            AnschriftenTausch.SetzeStammLieferung(ziel, StammLieferung);
    }

    /// <summary>Die Anschriften als JSON-Fragment, ohne Zeilenumbrüche geschrieben;
    /// die Lieferung nur, wenn sie geführt wird.</summary>
    public string ZuJson()
    {
        // These key names must match the ones AusJson and the reading Ort overload look up.
        var roh = new Newtonsoft.Json.Linq.JObject
        {
            ["rechnung"] = Ort(Rechnung),
            ["bundesland"] = Bundesland ?? string.Empty,
        };
        // Lieferung is left out rather than written empty, so AusJson reads it back as null and
        // WendeAn leaves the customer's delivery fields alone.
        if (StammLieferung is not null)
            roh["lieferung"] = Ort(StammLieferung);
        return roh.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>Die Anschriften wieder auflesen; <c>null</c> bei leerem oder nicht
    /// lesbarem Text oder leerer Rechnungsanschrift.</summary>
    public static BelegAnschriften? AusJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // A top-level array or scalar is not a snapshot and gives null.
            if (Newtonsoft.Json.Linq.JToken.Parse(json) is not Newtonsoft.Json.Linq.JObject roh)
                return null;
            if (roh["rechnung"] is not Newtonsoft.Json.Linq.JObject rechnung)
                return null;

            var anRechnung = Ort(rechnung);
            // An empty invoice address rejects the whole snapshot, even when a delivery address is
            // present.
            if (anRechnung.IstLeer)
                return null;

            var bundesland = roh["bundesland"];
            return new BelegAnschriften(
                anRechnung,
                bundesland is Newtonsoft.Json.Linq.JValue wert && wert.Value is not null
                    ? AnschriftOrt.Sauber(Convert.ToString(wert.Value, System.Globalization.CultureInfo.InvariantCulture))
                    : string.Empty,
                roh["lieferung"] is Newtonsoft.Json.Linq.JObject lieferung ? Ort(lieferung) : null);
        }
        catch (Exception ex) when (ex is Newtonsoft.Json.JsonException
            or ArgumentException or InvalidCastException or FormatException)
        {
            // Unreadable or wrongly shaped JSON ends in null instead of an exception. Exception
            // types outside this list still propagate.
            return null;
        }
    }

    /// <summary>
    /// This pairs with the reading overload below: four lower-case keys, one per line.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject Ort(AnschriftOrt ort) => new()
    {
        ["strasse"] = ort.Strasse,
        ["plz"] = ort.Plz,
        ["ort"] = ort.Ort,
        ["land"] = ort.Land,
    };

    private static AnschriftOrt Ort(Newtonsoft.Json.Linq.JObject o) => AnschriftOrt.Neu(
        Text(o["strasse"]), Text(o["plz"]), Text(o["ort"]), Text(o["land"]));

    /// <summary>
    /// A missing key, JSON null, or a nested object or array gives an empty string. A numeric PLZ
    /// such as 12345 becomes "12345".
    /// </summary>
    private static string Text(Newtonsoft.Json.Linq.JToken? wert) =>
        wert is Newtonsoft.Json.Linq.JValue v && v.Value is not null
            ? AnschriftOrt.Sauber(Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture))
            : string.Empty;
}
