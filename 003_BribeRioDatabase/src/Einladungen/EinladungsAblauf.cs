namespace BribeRio.Database.Einladungen;

/// <summary>
/// Ausgang des Einladungsablaufs.
/// </summary>
public sealed record EinladungsErgebnis(EinladungsAusgang Ausgang, int? FirmaId = null, bool HatFirma = false, string? Grund = null)
{
    /// <summary>Nichts war zu tun: keine offene Einladung.</summary>
    public static EinladungsErgebnis Keine { get; } = new(EinladungsAusgang.Keine);

    /// <summary>
    /// Die Anwendung bricht die Anmeldung ab: ohne Mitgliedschaft nach einem Abbruch, nach einer nicht mehr offenen
    /// Einladung oder nach einer gescheiterten Antwort.
    /// </summary>
    public bool Abmelden => !HatFirma && Ausgang switch
    {
        EinladungsAusgang.Abgebrochen or EinladungsAusgang.NichtMehrOffen or EinladungsAusgang.AntwortGescheitert => true,
        _ => false,
    };

    /// <summary>
    /// Das Lesen oder das Beantworten der Einladungen ist gescheitert.
    /// </summary>
    public bool KeineNeueFirma => Ausgang is EinladungsAusgang.LesenGescheitert or EinladungsAusgang.AntwortGescheitert;
}

/// <summary>
/// Der Ablauf ausstehender Einladungen beim Anmelden: jede offene Einladung wird dem Anwender zum Annehmen oder
/// Ablehnen vorgelegt.
/// </summary>
public static class EinladungsAblauf
{
    /// <summary>
    /// The first successful acceptance ends the run; declines and missed acceptances move on to the
    /// next invitation.
    /// </summary>
    public static async Task<EinladungsErgebnis> FuehreAsync(IEinladungsDienst dienst,
        Func<OffeneEinladung, bool, EinladungsEntscheidung> frage)
    {
        ArgumentNullException.ThrowIfNull(dienst);
        ArgumentNullException.ThrowIfNull(frage);

        IReadOnlyList<OffeneEinladung>? offen;
        bool hatFirma;
        try
        {
            offen = await dienst.OffeneAsync();
            switch (offen)
            {
                // Without a list, an existing membership ends with HatFirma set; otherwise a
                // takeover is tried, and Keine is returned if it yields no company.
                case null:
                    // Ohne Liste: mit Mitgliedschaft ist nichts zu tun, sonst wird ohne Rückfrage übernommen.
                    if (await dienst.HatMitgliedschaftAsync())
                        return new EinladungsErgebnis(EinladungsAusgang.Keine, HatFirma: true);
                    var uebernommen = await dienst.UebernimmOhneRueckfrageAsync();
                    return uebernommen.HasValue
                        ? new EinladungsErgebnis(EinladungsAusgang.Angenommen, uebernommen)
                        : EinladungsErgebnis.Keine;
                // An empty list returns Keine without checking for a membership.
                case { Count: 0 }:
                    return EinladungsErgebnis.Keine;
                default:
                    // Read once; every question gets the same value.
                    hatFirma = await dienst.HatMitgliedschaftAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            // LesenGescheitert is not among the Abmelden outcomes, so a read failure does not end
            // the sign-in.
            return new EinladungsErgebnis(EinladungsAusgang.LesenGescheitert, Grund: ex.Message);
        }

        var nichtMehrOffen = false;
        foreach (var einladung in offen)
        {
            EinladungsEntscheidung? entscheidung = null;
            try
            {
                entscheidung = frage(einladung, hatFirma);
                switch (entscheidung)
                {
                    case EinladungsEntscheidung.Annehmen:
                        if (await dienst.AnnehmenAsync(einladung.FirmenBenutzerId) is int aufgenommen)
                            return new EinladungsErgebnis(EinladungsAusgang.Angenommen, aufgenommen, hatFirma);
                        // A null from AnnehmenAsync counts as no longer open.
                        nichtMehrOffen = true; // verfehlt – die nächste Einladung fragen
                        break;
                    case EinladungsEntscheidung.Ablehnen:
                        await dienst.AblehnenAsync(einladung.FirmenBenutzerId);
                        break;
                    default:
                        // Any other decision cancels only without a membership; with one, the
                        // invitation is skipped.
                        if (!hatFirma) return new EinladungsErgebnis(EinladungsAusgang.Abgebrochen);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Grund names the decision, or Dialog when the callback itself threw.
                return new EinladungsErgebnis(EinladungsAusgang.AntwortGescheitert,
                    HatFirma: hatFirma,
                    Grund: $"{entscheidung?.ToString() ?? "Dialog"}: {ex.Message}");
            }
        }
        return new EinladungsErgebnis(nichtMehrOffen ? EinladungsAusgang.NichtMehrOffen : EinladungsAusgang.Keine,
            HatFirma: hatFirma);
    }
}
