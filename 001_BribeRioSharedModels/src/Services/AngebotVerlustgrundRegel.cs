using System;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// <para>
/// Geschäftsregeln des Angebots‑Verlustgrunds.
/// </para>
/// </summary>
public static class AngebotVerlustgrundRegel
{
    /// <summary>Höchstlänge der Bemerkung.</summary>
    public const int BemerkungHoechstlaenge = 1000;

    /// <summary>Statustext „Angenommen".</summary>
    public static readonly string StatusAngenommen = AngebotStatus.Angenommen.GetDescription();
    /// <summary>Statustext „Mit Auftrag".</summary>
    public static readonly string StatusMitAuftrag = AngebotStatus.MitAuftrag.GetDescription();
    /// <summary>Statustext „Abgelehnt".</summary>
    public static readonly string StatusAbgelehnt = AngebotStatus.Abgelehnt.GetDescription();
    /// <summary>Statustext „Ohne Auftrag".</summary>
    public static readonly string StatusOhneAuftrag = AngebotStatus.OhneAuftrag.GetDescription();
    /// <summary>Statustext „Abgelaufen".</summary>
    public static readonly string StatusAbgelaufen = AngebotStatus.Abgelaufen.GetDescription();

    /// <summary>
    /// Ist das Dokument ein Angebot? Erkannt am Dokumenttyp, nicht am Statustext.
    /// </summary>
    public static bool IstAngebot(Dokument beleg)
        => beleg is not null
           && StatistikRegeln.TryParseDokumentArt(beleg.DokumentTyp, out var dokumentArt)
           && dokumentArt == DokumentArt.Angebot;

    /// <summary>Status, bei denen ein Verlustgrund gilt.</summary>
    public static bool IstVerlustStatus(string? status)
        => Gleich(status, StatusAbgelehnt)
           || Gleich(status, StatusOhneAuftrag)
           || Gleich(status, StatusAbgelaufen);

    /// <summary>
    /// Prüft einen Statuswechsel: Wird auf Abgelehnt oder Ohne Auftrag gewechselt, ist ein Grund
    /// anzugeben.
    /// </summary>
    public static bool BrauchtGrund(string? alterStatus, string? neuerStatus)
        => (Gleich(neuerStatus, StatusAbgelehnt) || Gleich(neuerStatus, StatusOhneAuftrag))
           && !Gleich(alterStatus, neuerStatus);

    /// <summary>
    /// Setzt nach einem Statuswechsel eines Angebots aus dem Verlust‑Status heraus Grund und
    /// Bemerkung zurück.
    /// </summary>
    public static void NachStatuswechsel(Dokument beleg)
    {
        // Nothing is reset for non-offers or while the status is still a loss status, Abgelaufen
        // included.
        if (beleg == null || !IstAngebot(beleg) || IstVerlustStatus(beleg.DokumentStatus))
        {
            return;
        }

        // A set reason becomes KeineAngabe rather than null; a null reason stays null.
        if (beleg.AngebotVerlustgrund.HasValue)
        {
            beleg.AngebotVerlustgrund = AngebotVerlustgrund.KeineAngabe;
        }

        // Likewise, a null remark stays null and any other becomes empty.
        if (beleg.AngebotVerlustBemerkung != null)
        {
            beleg.AngebotVerlustBemerkung = string.Empty;
        }
    }

    /// <summary>
    /// Auswertbarer Grund eines Belegs: ohne Verlust‑Status nie ein Grund;
    /// <see cref="AngebotVerlustgrund.KeineAngabe"/> zählt NICHT als Grund.
    /// </summary>
    public static AngebotVerlustgrund? AuswertbarerGrund(Dokument? beleg)
    {
        // Outside a loss status a stored reason is ignored, so leftovers from an earlier loss are
        // not evaluated.
        if (beleg == null || !IstVerlustStatus(beleg.DokumentStatus))
        {
            return null;
        }

        var grund = beleg.AngebotVerlustgrund;
        return grund is null or AngebotVerlustgrund.KeineAngabe ? null : grund.Value;
    }

    /// <summary>Bemerkungstext eines Belegs; nur im Verlust‑Status, sonst Leertext.
    /// Vgl. <see cref="AuswertbarerGrund"/>.</summary>
    public static string AuswertbareBemerkung(Dokument? beleg)
    {
        if (beleg == null || !IstVerlustStatus(beleg.DokumentStatus))
        {
            return string.Empty;
        }

        // Trimmed; a null remark yields empty text.
        return beleg.AngebotVerlustBemerkung?.Trim() ?? string.Empty;
    }

    /// <summary>Prüft Grund und Bemerkung: Ohne Grund oder mit „keine Angabe" fehlt der Grund;
    /// „Sonstiges" verlangt eine Bemerkung.</summary>
    public static AngebotVerlustgrundLuecke Pruefe(
        AngebotVerlustgrund? grund,
        string? bemerkung)
    {
        // Only one gap is reported, and a missing reason is checked before the remark.
        if (grund is null or AngebotVerlustgrund.KeineAngabe)
        {
            return AngebotVerlustgrundLuecke.Grund;
        }

        if (grund == AngebotVerlustgrund.Sonstiges && string.IsNullOrWhiteSpace(bemerkung))
        {
            return AngebotVerlustgrundLuecke.Bemerkung;
        }

        return AngebotVerlustgrundLuecke.Keine;
    }

    /// <summary>
    /// The comparison is trimmed and case-insensitive, and null on either side is never equal, not
    /// even null with null. So BrauchtGrund also demands a reason when the old status is null.
    /// Abgelaufen counts as a loss status, but a switch to it never demands a reason.
    /// </summary>
    private static bool Gleich(string? a, string? b)
        => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
