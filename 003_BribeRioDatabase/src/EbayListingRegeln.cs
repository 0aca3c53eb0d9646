using System.Globalization;
using BribeRio.SharedModels.Ebay;

namespace BribeRio.Database;

/// <summary>
/// Die reinen Regeln der zentralen Ablage der Angebote (<c>oo_ebay_angebot</c>). Kein SQL, keine Datenbank:
/// die Prüfung des Schreibauftrags, die Schlüssel der Sperren und die Abbild-Regeln der Liveübernahme
/// stehen hier, damit sie sich ohne Datenbank prüfen lassen.
/// </summary>
public static class EbayListingRegeln
{
    /// <summary>Fehlertext, wenn die Ablage in dieser Datenbank noch nicht eingespielt ist.</summary>
    public const string NichtEingespielt = "Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht eingespielt (Migration 316).";

    /// <summary>Wie <see cref="NichtEingespielt"/>, für die Angebotsvorlagen (Migration 319).</summary>
    public const string AngebotsvorlagenNichtEingespielt = "Die Angebotsvorlagen sind in dieser Datenbank nicht eingespielt (Migration 319).";

    /// <summary>Die zulässigen Herkünfte einer Angebotsvorlage.</summary>
    public static readonly IReadOnlyList<string> AngebotsvorlageHerkuenfte = new[] { "mensch", "ihre_ki" };

    /// <summary>Die bekannten Listen des eBay-Abbilds.</summary>
    public static readonly IReadOnlyList<string> ListenStatus = new[] { "Aktiv", "Geplant", "Beendet", "Verkauft" };

    /// <summary>Die Status eines Entwurfs.</summary>
    public static readonly IReadOnlyList<string> EntwurfStatus = new[] { "Entwurf", "Fehler" };

    /// <summary>Der Vorlauf eines Abrufs.</summary>
    public static readonly TimeSpan AbrufVorlauf = TimeSpan.FromMilliseconds(1);

    /// <summary>Der Sperrschlüssel der Angebote einer Firma.</summary>
    public static string SperreAngebote(int firma) =>
        "ebay_angebote:" + firma.ToString(CultureInfo.InvariantCulture);

    /// <summary>Der Sperrschlüssel der Einstellungszeile einer Firma.</summary>
    public static string SperreEinstellungen(int firma) =>
        "ebay_werkzeug_einstellungen:" + firma.ToString(CultureInfo.InvariantCulture);

    /// <summary>Der Sperrschlüssel der Herstellerliste einer Firma.</summary>
    public static string SperreHersteller(int firma) =>
        "ebay_hersteller:" + firma.ToString(CultureInfo.InvariantCulture);

    /// <summary>Der Sperrschlüssel der Angebotsvorlagen einer Firma.</summary>
    public static string SperreAngebotsvorlagen(int firma) =>
        "ebay_angebotsvorlagen:" + firma.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Die normalisierte Angebotsnummer: getrimmt, leer wird <c>null</c>; länger als 30 Zeichen ist ein Fehler.
    /// </summary>
    public static string? ItemIdNormal(string? itemId)
    {
        // The number is trimmed before the length check, so surrounding spaces do not count
        // towards the 30 characters.
        var wert = itemId?.Trim();
        if (string.IsNullOrEmpty(wert))
        {
            return null;
        }
        if (wert.Length > 30)
        {
            throw new ArgumentException(
                $"Die Angebotsnummer „{wert}“ ist länger als {30} Zeichen.",
                nameof(itemId));
        }
        return wert;
    }

    /// <summary>Der feste Kürzer: ein zu langer Text wird gekürzt, nicht abgelehnt.</summary>
    public static string? Kuerzen(string? text, int laenge) =>
        text is not null && text.Length > laenge ? text[..laenge] : text;

    /// <summary>
    /// Die UTC-Einnordung einer Zeit: ein <c>Local</c>-Zeitpunkt wird in UTC umgerechnet, ein unbestimmter
    /// (<c>Unspecified</c>) gilt als UTC.
    /// </summary>
    public static DateTime Utc(DateTime wert) => wert.Kind switch
    {
        DateTimeKind.Utc => wert,
        DateTimeKind.Local => wert.ToUniversalTime(),
        _ => DateTime.SpecifyKind(wert, DateTimeKind.Utc)
    };

    /// <summary>
    /// Der getrimmte Status; leer oder länger als 20 Zeichen ist ein Fehler.
    /// </summary>
    private static string StatusPruefen(string? status, string name)
    {
        // The length counts after trimming, so "  Aktiv  " passes and is returned as "Aktiv". The
        // error message shows the untrimmed input.
        var wert = status?.Trim() ?? "";
        if (wert.Length == 0 || wert.Length > 20)
        {
            throw new ArgumentException(
                $"Der Status „{status}“ ist leer oder länger als {20} Zeichen.", name);
        }
        return wert;
    }

    /// <summary>
    /// Der Modus eines Batchs: mit <paramref name="uebernahme"/> hat eine Zeile mit <c>NachEbay</c> nichts
    /// verloren — ein <c>ArgumentException</c>.
    /// </summary>
    public static void ModusPruefen(IEnumerable<EbayAngebotSchreibauftrag> zeilen, bool uebernahme)
    {
        // Without uebernahme the rows are not enumerated at all. With it, Any stops at the first
        // NachEbay row.
        if (uebernahme && zeilen.Any(z => z.NachEbay))
        {
            throw new ArgumentException("Ein Ergebnis nach eBay wird nicht mit der Übernahme gespeichert.", nameof(zeilen));
        }
    }

    /// <summary>
    /// Die Prüfungen und Normalisierung eines Schreibauftrags; gibt die geprüfte, gekürzte und auf UTC
    /// eingenordete Kopie zurück, die geschrieben wird.
    /// </summary>
    public static EbayAngebotSchreibauftrag Vorbereiten(EbayAngebotSchreibauftrag z)
    {
        ArgumentNullException.ThrowIfNull(z);
        if (z.Id == Guid.Empty)
        {
            throw new ArgumentException("Das Angebot hat keine Id.", nameof(z));
        }
        // Expected version 0 stands for a row not yet stored; SpeichernPruefen relies on that.
        if (z.ErwarteteVersion < 0)
        {
            throw new ArgumentException("Die erwartete Version darf nicht negativ sein.", nameof(z));
        }
        // The with-expression yields a new object, so the assignments in it change the copy and
        // not the caller's job.
        var kopie = z with
        {
            Status = StatusPruefen(z.Status, nameof(z)),
            ItemId = ItemIdNormal(z.ItemId),
            // Titel und SKU gekürzt; ein leeres JSON als „{}".
            Titel = Kuerzen(z.Titel ?? "", 500),
            // Titel and Sku are never null afterwards, because null becomes empty. Overlong values are
            // cut to 500 and 200 characters, whereas an overlong offer number is rejected.
            Sku = Kuerzen(z.Sku ?? "", 200),
            // Only null, empty or whitespace JSON becomes "{}". The content itself is not parsed.
            DatenJson = string.IsNullOrWhiteSpace(z.DatenJson) ? "{}" : z.DatenJson,
            ErstelltUtc = z.ErstelltUtc is { } erstellt ? Utc(erstellt) : null,
        };
        return kopie;
    }

    /// <summary>
    /// Die Prüfungen und Normalisierung einer Zeile des eBay-Abbilds; die geprüfte Kopie wird geschrieben.
    /// </summary>
    public static EbayLiveZeile Vorbereiten(EbayLiveZeile z)
    {
        ArgumentNullException.ThrowIfNull(z);
        if (z.Id == Guid.Empty)
        {
            throw new ArgumentException("Die Zeile hat keine Id.", nameof(z));
        }
        if (z.ErwarteteVersion < 0)
        {
            throw new ArgumentException("Die erwartete Version darf nicht negativ sein.", nameof(z));
        }
        // Jede Zeile des Abbilds braucht eine Angebotsnummer.
        var itemId = ItemIdNormal(z.ItemId)
                     ?? throw new ArgumentException("Eine Zeile des eBay-Abbilds braucht eine Angebotsnummer.", nameof(z));
        // itemId is never null here, because a blank number was turned into an error above. The
        // job variant of Vorbereiten accepts a job without a number.
        var kopie = z with
        {
            ItemId = itemId,
            // Titel und SKU gekürzt, das JSON wie im Schreibauftrag; der Zeitpunkt als UTC.
            Titel = Kuerzen(z.Titel ?? "", 500),
            Sku = Kuerzen(z.Sku ?? "", 200),
            DatenJson = string.IsNullOrWhiteSpace(z.DatenJson) ? "{}" : z.DatenJson,
            ErstelltUtc = z.ErstelltUtc is { } erstellt ? Utc(erstellt) : null,
        };
        return kopie;
    }

    /// <summary>
    /// Der geprüfte Status einer Liste des eBay-Abbilds: nur die Einträge von <see cref="ListenStatus"/>.
    /// </summary>
    public static string ListenStatusPruefen(string? status) =>
        ListenStatus.Contains(status ?? "", StringComparer.Ordinal)
            ? status!
            : throw new ArgumentException($"Unbekannte eBay-Liste „{status}“.", nameof(status));

    /// <summary>
    /// Die geprüften gelieferten Angebotsnummern: die Liste ist nie <c>null</c>, leer heißt keine; Einträge
    /// werden getrimmt und leere verworfen.
    /// </summary>
    public static HashSet<string> GeliefertPruefen(IReadOnlyCollection<string?> geliefert)
    {
        // A null list is rejected rather than read as empty, because an empty list carries its own
        // meaning: no numbers were delivered.
        if (geliefert is null)
        {
            throw new ArgumentNullException(nameof(geliefert), "Die Liste der gelieferten Angebotsnummern fehlt (leer = keine).");
        }
        // This is an ordinal set, so duplicates collapse but case is significant: "abc" and "ABC"
        // stay two numbers.
        return new HashSet<string>(
            geliefert.Select(g => g?.Trim()).Where(g => !string.IsNullOrEmpty(g))!,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Ein Protokolleintrag, geprüft und normalisiert: die Firma muss die angemeldete sein, der Zeitpunkt
    /// in UTC, die Texte getrimmt und gekürzt. <paramref name="herkunftPflicht"/> verlangt eine Herkunft.
    /// </summary>
    public static BribeRio.SharedModels.Ebay.EbayAngebotProtokollModel ProtokollVorbereiten(
        BribeRio.SharedModels.Ebay.EbayAngebotProtokollModel e, int firma, bool herkunftPflicht)
    {
        ArgumentNullException.ThrowIfNull(e);
        // The result always carries the signed-in company. A mismatch raises an exception instead
        // of being rewritten.
        if (e.FirmaId != firma)
        {
            throw new InvalidOperationException(
                $"Der Protokolleintrag gehört zu Firma {e.FirmaId}, angemeldet ist Firma {firma}.");
        }
        // Herkunft is trimmed before the 200-character limit. A longer value is rejected, not cut.
        var herkunft = string.IsNullOrWhiteSpace(e.Herkunft) ? null : e.Herkunft.Trim();
        if (herkunftPflicht && herkunft is null)
        {
            throw new ArgumentException("Ein übernommener Protokolleintrag braucht eine Herkunft.", nameof(e));
        }
        if (herkunft is not null && herkunft.Length > 200)
        {
            throw new ArgumentException(
                $"Die Herkunft ist länger als {200} Zeichen.", nameof(e));
        }
        // Here an overlong offer number is cut to 30 characters rather than rejected. A blank
        // Aktion becomes "Aktion", and Ergebnis is never null.
        return new BribeRio.SharedModels.Ebay.EbayAngebotProtokollModel
        {
            FirmaId = firma,
            ZeitUtc = Utc(e.ZeitUtc),
            Aktion = Kuerzen(string.IsNullOrWhiteSpace(e.Aktion) ? "Aktion" : e.Aktion.Trim(),
                100)!,
            AngebotId = e.AngebotId,
            ItemId = Kuerzen(string.IsNullOrWhiteSpace(e.ItemId) ? null : e.ItemId.Trim(),
                30),
            Titel = Kuerzen(e.Titel, 500),
            Erfolg = e.Erfolg,
            Ergebnis = Kuerzen(e.Ergebnis ?? "", 4000)!,
            Meldungen = e.Meldungen,
            Benutzer = Kuerzen(e.Benutzer, 200),
            Arbeitsplatz = Kuerzen(e.Arbeitsplatz, 100),
            Herkunft = herkunft,
        };
    }

    /// <summary>
    /// Ein Herstellereintrag, geprüft und normalisiert: die Firma muss die angemeldete sein, Schlüssel und
    /// Name getrimmt, das JSON mit <c>"{}"</c> vorbelegt.
    /// </summary>
    public static BribeRio.SharedModels.Ebay.EbayHerstellerModel HerstellerVorbereiten(
        BribeRio.SharedModels.Ebay.EbayHerstellerModel h, int firma)
    {
        ArgumentNullException.ThrowIfNull(h);
        if (h.FirmaId != firma)
        {
            throw new InvalidOperationException(
                $"Der Hersteller gehört zu Firma {h.FirmaId}, angemeldet ist Firma {firma}.");
        }
        // The key is trimmed and rejected above 200 characters. The name below has no upper check
        // and is cut to 200 instead.
        var schluessel = h.Schluessel?.Trim() ?? "";
        if (schluessel.Length == 0 || schluessel.Length > 200)
        {
            throw new ArgumentException(
                "Der Schlüssel des Herstellers ist leer oder zu lang.", nameof(h));
        }
        var name = h.Name?.Trim() ?? "";
        if (name.Length == 0)
        {
            throw new ArgumentException("Der Hersteller braucht einen Namen.", nameof(h));
        }
        return new BribeRio.SharedModels.Ebay.EbayHerstellerModel
        {
            FirmaId = firma,
            Schluessel = schluessel,
            Name = Kuerzen(name, 200)!,
            DatenJson = string.IsNullOrWhiteSpace(h.DatenJson) ? "{}" : h.DatenJson,
        };
    }

    /// <summary>
    /// Der geprüfte Schlüssel eines Eintrags des Kategorie-Gedächtnisses: er beginnt mit <c>kat:</c>, hat
    /// nach dem Präfix mindestens ein Zeichen und höchstens 400 Zeichen insgesamt.
    /// </summary>
    public static string GedaechtnisSchluesselPruefen(string? schluessel)
    {
        var wert = schluessel ?? "";
        // The key is checked untrimmed and case-sensitively. A length below 5 means "kat:" with
        // nothing after it.
        if (!wert.StartsWith("kat:", StringComparison.Ordinal)
            || wert.Length < 5
            || wert.Length > 400)
        {
            throw new ArgumentException($"„{schluessel}“ ist kein Schlüssel des Kategorie-Gedächtnisses (kat:…).", nameof(schluessel));
        }
        return wert;
    }

    /// <summary>
    /// Eine Dauer auf ganze Sekunden aufgerundet; eine nicht positive Dauer ergibt 0, eine zu große
    /// <see cref="int.MaxValue"/>.
    /// </summary>
    public static int Sekunden(TimeSpan dauer)
    {
        // Zero and negative durations give 0; SperreSekunden lifts that to its minimum of 10, and
        // 2 hours there become 900.
        if (dauer <= TimeSpan.Zero)
        {
            return 0;
        }

        // The cap is tested before the cast because a double above int.MaxValue does not fit an
        // int. Rounding is upwards: 1.2 s gives 2, and 0.5 ms gives 1.
        return dauer.TotalSeconds >= int.MaxValue
            ? int.MaxValue
            : (int)Math.Ceiling(dauer.TotalSeconds);
    }

    /// <summary>
    /// Die Sperrzeit in Sekunden, zwischen 10 und 900.
    /// </summary>
    public static int SperreSekunden(TimeSpan dauer) => Math.Clamp(Sekunden(dauer), 10, 900);

    /// <summary>
    /// Ob eine Vorlage zu einer anderen Firma gehört.
    /// </summary>
    public static bool AngebotsvorlageFremd(EbayAngebotsvorlageModel vorlage, int firma)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        return vorlage.FirmaId != firma;
    }

    /// <summary>
    /// Prüfung und Zuschnitt einer Angebotsvorlage vor dem Schreiben: Name und Namensschlüssel getrimmt und
    /// höchstens 80 Zeichen, eine bekannte Herkunft, ein Inhalt; zu lange Namen werden abgelehnt, nicht gekürzt.
    /// </summary>
    public static EbayAngebotsvorlageModel AngebotsvorlageVorbereiten(EbayAngebotsvorlageModel v)
    {
        ArgumentNullException.ThrowIfNull(v);
        if (v.Id == Guid.Empty)
        {
            throw new ArgumentException("Die Vorlage hat keine Id.", nameof(v));
        }
        // Name and name key are rejected above 80 characters. The creator and editor names below
        // are cut to 200 instead.
        var name = v.Name?.Trim() ?? "";
        if (name.Length == 0 || name.Length > 80)
        {
            throw new ArgumentException($"Der Name der Vorlage ist leer oder länger als {80} Zeichen.", nameof(v));
        }
        var nameSchluessel = v.NameSchluessel?.Trim() ?? "";
        if (nameSchluessel.Length == 0 || nameSchluessel.Length > 80)
        {
            throw new ArgumentException($"Der Namensschlüssel der Vorlage ist leer oder länger als {80} Zeichen.", nameof(v));
        }
        // Herkunft is compared untrimmed and ordinally, so " mensch" or "Mensch" is refused.
        if (!AngebotsvorlageHerkuenfte.Contains(v.Herkunft ?? "", StringComparer.Ordinal))
        {
            throw new ArgumentException($"Unbekannte Herkunft „{v.Herkunft}“ der Vorlage.", nameof(v));
        }
        if (string.IsNullOrWhiteSpace(v.DatenJson))
        {
            throw new ArgumentException("Die Vorlage hat keinen Inhalt.", nameof(v));
        }
        // FirmaId is copied as given; ownership is checked separately by AngebotsvorlageFremd.
        return new EbayAngebotsvorlageModel
        {
            FirmaId = v.FirmaId,
            Id = v.Id,
            Name = name,
            NameSchluessel = nameSchluessel,
            DatenJson = v.DatenJson,
            Herkunft = v.Herkunft,
            Bestaetigt = v.Bestaetigt,
            Version = v.Version,
            ErstelltVon = Kuerzen(string.IsNullOrWhiteSpace(v.ErstelltVon) ? null : v.ErstelltVon.Trim(), 200),
            GeaendertVon = Kuerzen(string.IsNullOrWhiteSpace(v.GeaendertVon) ? null : v.GeaendertVon.Trim(), 200),
        };
    }

    /// <summary>
    /// Das vorweg feststehende Ergebnis eines Schreibauftrags: firmenfremd oder ein Versionskonflikt.
    /// Ein Auftrag nach eBay wird nicht auf die Version geprüft. <c>null</c> = „machbar“.
    /// </summary>
    public static EbayAngebotSchreibergebnis? SpeichernPruefen(EbayAngebotSchreibauftrag z, int firma, EbayAngebotStand? zeile)
    {
        // The company check comes before the NachEbay shortcut. A row of another company is
        // therefore reported as Fremd even for a job towards eBay.
        if (zeile is not null && zeile.FirmaId != firma)
        {
            return new EbayAngebotSchreibergebnis { Id = z.Id, Status = EbayAngebotSchreibstatus.Fremd };
        }
        // A job towards eBay skips the version check and counts as feasible at this point.
        if (z.NachEbay)
        {
            return null;
        }
        // && binds tighter than ||. A conflict is either an existing row whose version differs
        // from the expected one, or no row while a version other than 0 is expected. Expected 0
        // therefore means a new offer. A row at version 3 with 2 expected gives a conflict that
        // reports 3.
        if (zeile is not null && zeile.Version != z.ErwarteteVersion || zeile is null && z.ErwarteteVersion != 0)
        {
            return Konflikt(z.Id, zeile);
        }
        return null;
    }

    /// <summary>Das Konfliktergebnis mit der aktuellen Version, dem Status und der Angebotsnummer der Zeile.</summary>
    public static EbayAngebotSchreibergebnis Konflikt(Guid id, EbayAngebotStand? zeile, Guid? belegtVon = null) => new()
    {
        Id = id,
        Status = EbayAngebotSchreibstatus.Konflikt,
        Version = zeile?.Version ?? 0,
        AktuellerStatus = zeile?.Status,
        AktuelleItemId = zeile?.ItemId,
        ItemIdBelegtVon = belegtVon,
    };

    /// <summary>
    /// Die Prüfungen vor dem Schreiben einer Zeile des eBay-Abbilds: <c>true</c> = die Zeile ist anzuwenden;
    /// <c>false</c> = sie ist veraltet und wird übersprungen. Version und Angebotsnummer müssen passen; eine
    /// nicht ausgeblendete Zeile, die nach dem Abruf geändert wurde, bleibt stehen, ebenso eine, deren
    /// Abbild neuer ist als der Abruf.
    /// </summary>
    public static bool LiveSchreiben(EbayLiveZeile z, EbayAngebotStand? zeile, DateTime? abrufUtc)
    {
        // The row is skipped if it is missing, its version has moved on, or its offer number
        // differs. With a known fetch time, it is also skipped if it is visible and was changed
        // after the fetch. Without a fetch time, only version and offer number decide. Offer
        // numbers compare ordinally, so z should be the prepared copy with its trimmed number.
        if (zeile is null || zeile.Version != z.ErwarteteVersion || !string.Equals(zeile.ItemId, z.ItemId, StringComparison.Ordinal)
            || (abrufUtc is { } abruf && zeile.AusgeblendetUtc is null && zeile.GeaendertUtc > abruf))
        {
            return false;
        }
        // A row that passed the checks above is still left alone when its mirrored state was
        // written after the fetch.
        return !AbbildNeuer(zeile, abrufUtc);
    }

    /// <summary>
    /// <c>true</c>, wenn der vorhandene abgebildete Stand nach dem Abruf geschrieben wurde; die Zeile wird dann
    /// übersprungen. <c>false</c> = anwenden.
    /// </summary>
    public static bool AbbildNeuer(EbayAngebotStand zeile, DateTime? abrufUtc) =>
        abrufUtc is { } abruf && zeile.AbbildUtc is { } abbildUtc && abbildUtc > abruf;

    /// <summary>
    /// Die Version nach der Liveübernahme: sie steigt, wenn sich der Inhalt geändert hat, die Zeile
    /// ausgeblendet war oder der Status wechselt; sonst bleibt sie.
    /// </summary>
    public static int LiveVersion(EbayLiveZeile z, EbayAngebotStand zeile, string? status) =>
        z.InhaltGeaendert || zeile.AusgeblendetUtc is not null || !string.Equals(zeile.Status, status, StringComparison.Ordinal)
            ? zeile.Version + 1
            : zeile.Version;

    /// <summary>
    /// Ob eine Zeile der geholten Liste auszublenden ist: gleicher Status, noch nicht ausgeblendet, mit
    /// Angebotsnummer, nicht geliefert, nicht nach dem Abruf geändert und kein neueres Abbild.
    /// </summary>
    public static bool LiveAusblenden(EbayAngebotStand zeile, string? status, IReadOnlySet<string> geliefert, DateTime? abrufUtc) =>
        string.Equals(zeile.Status, status, StringComparison.Ordinal)
        && zeile.AusgeblendetUtc is null
        && zeile.ItemId is not null
        && !geliefert.Contains(zeile.ItemId)
        && (abrufUtc is null || zeile.GeaendertUtc <= abrufUtc)
        && !AbbildNeuer(zeile, abrufUtc);

    /// <summary>Ein Entwurf: Status aus <see cref="EntwurfStatus"/> und noch keine Angebotsnummer.</summary>
    public static bool IstEntwurf(EbayAngebotStand zeile) =>
        EntwurfStatus.Contains(zeile.Status, StringComparer.Ordinal) && zeile.ItemId is null;

    /// <summary>
    /// Das vorweg feststehende Ergebnis beim Speichern einer Angebotsvorlage: Versionskonflikt, vergebener
    /// Name oder zu viele Vorlagen der Firma (ab 200 keine neue). <c>null</c> = „machbar“.
    /// </summary>
    public static EbayAngebotsvorlageSchreibergebnis? AngebotsvorlageSpeichernPruefen(
        int? aktuelleVersion, int erwarteteVersion, bool nameVergeben, int vorlagenDerFirma)
    {
        var version = aktuelleVersion.GetValueOrDefault();
        // Only the first hit is reported, in this order: version conflict, then taken name, then
        // the limit. A missing template counts as version 0, so creating one needs expected
        // version 0.
        if (version != erwarteteVersion)
        {
            return new EbayAngebotsvorlageSchreibergebnis(EbayAngebotsvorlageSchreibstatus.Konflikt, version, null);
        }
        if (nameVergeben)
        {
            return new EbayAngebotsvorlageSchreibergebnis(EbayAngebotsvorlageSchreibstatus.NameVergeben, version, null);
        }
        // The limit applies only to new templates; editing works at any count. With 199 templates
        // a new one is still allowed, making 200. With 200 it is refused.
        if (aktuelleVersion is null && vorlagenDerFirma >= 200)
        {
            return new EbayAngebotsvorlageSchreibergebnis(EbayAngebotsvorlageSchreibstatus.ZuViele, 0, null);
        }
        return null;
    }

    /// <summary>
    /// Das vorweg feststehende Ergebnis beim Löschen einer Angebotsvorlage: schon gelöscht oder ein
    /// Versionskonflikt. <c>null</c> = „machbar“.
    /// </summary>
    public static EbayAngebotsvorlageLoeschergebnis? AngebotsvorlageLoeschenPruefen(int? aktuelleVersion, int erwarteteVersion)
    {
        // A template that no longer exists counts as already deleted, so repeating a delete is not
        // reported as a conflict.
        if (aktuelleVersion is not { } version)
        {
            return new EbayAngebotsvorlageLoeschergebnis(true, 0);
        }
        return version == erwarteteVersion ? null : new EbayAngebotsvorlageLoeschergebnis(false, version);
    }
}
