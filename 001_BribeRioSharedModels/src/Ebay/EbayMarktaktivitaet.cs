namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Marktaktivität eines eigenen Angebots, berechnet aus der
/// Beobachtungshistorie.<br />
/// Brutto-Durchsatz = (Zugänge + Abgänge) / max(1, Fensterlänge ÷ 7 Tage),
/// Stufe <c>Hoch</c> ab 0.5 je Angebot, <c>Mittel</c> ab 0.15; solange
/// das Beobachtungsfenster kürzer als 7 Tage ist, ist keine Stufe beurteilbar
/// (<see cref="EbayAktivitaetsStufe.Unbekannt"/>).
/// </summary>
public sealed class EbayMarktaktivitaet
{
    /// <summary>Mindest-Beobachtungsfenster in Tagen, bevor eine Stufe
    /// berechnet wird.</summary>
    public const double MindestBeobachtungTage = 7d;

    /// <summary>Keine Historie - die Berechnung konnte keine
    /// Stufe liefern.</summary>
    public static readonly EbayMarktaktivitaet Unbekannt = new();

    /// <summary>Beobachtungen, die derzeit aktiv sind.</summary>
    public int AktiveAngebote { get; init; }

    /// <summary>Beobachtungen, die innerhalb von max(7 Tage, halbes
    /// Beobachtungsfenster) erstmals gesehen wurden.</summary>
    public int NeueAngebote { get; init; }

    /// <summary>Beobachtungen, die nicht mehr aktiv sind.</summary>
    public int VerschwundeneAngebote { get; init; }

    /// <summary>Mittlere Zeitspanne zwischen erster und letzter Beobachtung
    /// der beendeten Angebote; <c>null</c>, wenn kein Angebot
    /// beendet ist.</summary>
    public double? MittlereSichtbarkeitTage { get; init; }

    /// <summary>Beobachtungsfenster in Tagen (früheste
    /// Erstbeobachtung bis jetzt).</summary>
    public double BeobachtungsfensterTage { get; init; }

    public EbayAktivitaetsStufe Stufe
    {
        get
        {
            // Berechne rounds the window to one decimal, so a window of 6.96 days is stored as 7.0
            // and is already rated.
            if (BeobachtungsfensterTage < MindestBeobachtungTage)
                return EbayAktivitaetsStufe.Unbekannt;
            // Listings that only disappeared, with none active and none new, give nothing to rate.
            if (AktiveAngebote == 0 && NeueAngebote == 0)
                return EbayAktivitaetsStufe.Unbekannt;
            // Example: 28 days gives 4 weeks. With 3 new and 5 vanished that is 8 / 4 = 2 per
            // week.
            var fensterWochen = Math.Max(
                1d, BeobachtungsfensterTage / MindestBeobachtungTage);
            // A listing that is both new and already gone counts in both terms.
            var brutto = (NeueAngebote + VerschwundeneAngebote) / fensterWochen;
            // Guards against dividing by zero when every new listing has already vanished.
            var je = Math.Max(1, AktiveAngebote);
            // Continuing the example, 4 active listings give 2 / 4 = 0.5, which reaches Hoch.
            var bruttoJeAngebot = brutto / je;
            if (bruttoJeAngebot >= 0.5) return EbayAktivitaetsStufe.Hoch;
            if (bruttoJeAngebot >= 0.15) return EbayAktivitaetsStufe.Mittel;
            return EbayAktivitaetsStufe.Niedrig;
        }
    }

    /// <summary>
    /// Every value other than the three rated ones, including Unbekannt, gets the "not yet
    /// rateable" text.
    /// </summary>
    public string StufeText => Stufe switch
    {
        EbayAktivitaetsStufe.Hoch => "hoch",
        EbayAktivitaetsStufe.Mittel => "mittel",
        EbayAktivitaetsStufe.Niedrig => "niedrig",
        _ => "noch nicht beurteilbar",
    };

    /// <summary>Eine kurze Zeile fürs Werkzeug.</summary>
    public string KurzText => Stufe == EbayAktivitaetsStufe.Unbekannt
        ? $"Marktaktivität noch nicht beurteilbar ({BeobachtungsfensterTage:N0} Tage Historie)"
        : $"Marktaktivität {StufeText} · {AktiveAngebote} aktiv, {NeueAngebote} neu, "
            + $"{VerschwundeneAngebote} verschwunden in {BeobachtungsfensterTage:N0} Tagen";

    /// <summary>Eine einzelne Beobachtung: erste und letzte Sichtung und
    /// ob das Angebot noch aktiv ist.</summary>
    public readonly record struct Beobachtung(
        DateTime ErstGesehen, DateTime ZuletztGesehen, bool Aktiv);

    public static EbayMarktaktivitaet Berechne(
        IEnumerable<Beobachtung> angebote, DateTime jetzt)
    {
        // A null sequence is treated like an empty one.
        var liste = angebote?.ToList()
            ?? Enumerable.Empty<Beobachtung>().ToList();
        // The shared instance has a window of 0, so its Stufe is Unbekannt.
        if (liste.Count == 0)
            return Unbekannt;
        var fruehest = liste.Min(a => a.ErstGesehen);
        // Clamped to 0, so sightings later than jetzt cannot produce a negative window.
        var fensterTage = Math.Max(0d, (jetzt - fruehest).TotalDays);
        var beendet = liste.Where(a => !a.Aktiv).ToList();
        // Rounded to one decimal. It stays null rather than 0 when no listing has ended.
        double? mittelTage = beendet.Count == 0
            ? null
            : Math.Round(beendet.Average(
                a => (a.ZuletztGesehen - a.ErstGesehen).TotalDays), 1);
        // "New" means first seen within max(7, window / 2) days. A 30-day window gives 15 days, a
        // 10-day window gives 7.
        return new EbayMarktaktivitaet
        {
            AktiveAngebote = liste.Count(a => a.Aktiv),
            NeueAngebote = liste.Count(a =>
                (jetzt - a.ErstGesehen).TotalDays
                    <= Math.Max(MindestBeobachtungTage, fensterTage / 2d)),
            VerschwundeneAngebote = beendet.Count,
            MittlereSichtbarkeitTage = mittelTage,
            BeobachtungsfensterTage = Math.Round(fensterTage, 1),
        };
    }
}
