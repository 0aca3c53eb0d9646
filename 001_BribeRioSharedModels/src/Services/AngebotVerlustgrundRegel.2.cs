/*
 * Decides, for documents that parse as offers, when a status change needs a loss reason, clears
 * reason and remark once the status leaves a loss state, and hands out reason and remark only
 * while a loss status holds. The statuses are strings, and every check compares them, trimmed and
 * ignoring case, with the enum descriptions captured in the static fields. Pruefe then reports
 * which of reason and remark is still missing.
 */
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.SharedModels.Services
{
    // Grund und Bemerkung zum verlorenen Angebot.
    public static class AngebotVerlustgrundRegel
    {
        public const int BemerkungHoechstlaenge = 1000;

        // Die Statustexte sind die Beschreibungen der Angebotsstatus.
        public static readonly string StatusAngenommen = AngebotStatus.Angenommen.GetDescription();
        public static readonly string StatusMitAuftrag = AngebotStatus.MitAuftrag.GetDescription();
        public static readonly string StatusAbgelehnt = AngebotStatus.Abgelehnt.GetDescription();
        public static readonly string StatusOhneAuftrag = AngebotStatus.OhneAuftrag.GetDescription();
        public static readonly string StatusAbgelaufen = AngebotStatus.Abgelaufen.GetDescription();

        public static bool IstAngebot(Dokument beleg)
        {
            return beleg != null
                && StatistikRegeln.TryParseDokumentArt(beleg.DokumentTyp, out DokumentArt art)
                && art == DokumentArt.Angebot;
        }

        public static bool IstVerlustStatus(string status)
        {
            // Abgelaufen counts as a loss here, although BrauchtGrund does not ask for a reason
            // when it is set.
            return Gleich(status, StatusAbgelehnt) || Gleich(status, StatusOhneAuftrag) || Gleich(status, StatusAbgelaufen);
        }

        // Ein Grund ist nötig, wenn der Status auf Abgelehnt oder Ohne Auftrag wechselt.
        public static bool BrauchtGrund(string alterStatus, string neuerStatus)
        {
            // Gleich is false when either side is null, so BrauchtGrund(null, "Abgelehnt") is
            // true, while setting Abgelehnt again over Abgelehnt asks for nothing.
            return (Gleich(neuerStatus, StatusAbgelehnt) || Gleich(neuerStatus, StatusOhneAuftrag))
                 && !Gleich(alterStatus, neuerStatus);
        }

        // Steht ein Angebot nicht mehr auf einem Verluststatus, werden Grund und Bemerkung zurückgesetzt.
        public static void NachStatuswechsel(Dokument beleg)
        {
            // Returns early for non-offers and while a loss status still applies, so the recorded
            // reason is kept.
            if (beleg == null || !IstAngebot(beleg) || IstVerlustStatus(beleg.DokumentStatus))
            {
                return;
            }
            // A null reason or remark stays null; only set values are reset, to KeineAngabe and an
            // empty string.
            if (beleg.AngebotVerlustgrund.HasValue)
            {
                beleg.AngebotVerlustgrund = AngebotVerlustgrund.KeineAngabe;
            }
            if (beleg.AngebotVerlustBemerkung != null)
            {
                beleg.AngebotVerlustBemerkung = string.Empty;
            }
        }

        // Der Grund zählt nur bei einem Verluststatus und wenn einer angegeben ist.
        public static AngebotVerlustgrund? AuswertbarerGrund(Dokument beleg)
        {
            if (beleg == null || !IstVerlustStatus(beleg.DokumentStatus) || beleg.AngebotVerlustgrund is null or AngebotVerlustgrund.KeineAngabe)
            {
                return null;
            }
            return beleg.AngebotVerlustgrund;
        }

        public static string AuswertbareBemerkung(Dokument beleg)
        {
            // Never returns null: outside a loss status, or without a remark, the result is an
            // empty string.
            return beleg != null && IstVerlustStatus(beleg.DokumentStatus)
                ? beleg.AngebotVerlustBemerkung?.Trim() ?? string.Empty
                : string.Empty;
        }

        // "Sonstiges" allein erklärt den Verlust nicht; dafür ist eine Bemerkung nötig.
        public static AngebotVerlustgrundLuecke Pruefe(AngebotVerlustgrund? grund, string bemerkung)
        {
            // A missing reason is reported before a missing remark, so a null reason with an empty
            // remark gives Grund.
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

        private static bool Gleich(string a, string b)
        {
            return a != null && b != null && string.Equals(a.Trim(), b.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
