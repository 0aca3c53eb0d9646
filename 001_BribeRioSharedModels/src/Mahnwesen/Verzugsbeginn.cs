using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using System.Runtime.InteropServices;

namespace BribeRio.SharedModels.Mahnwesen
{
    /// <summary>Woher ein Verzugsbeginn stammt.</summary>
    public enum VerzugsbeginnQuelle
    {
        /// <summary>Ersatzregel: der Tag nach der Fälligkeit.</summary>
        Angenommen = 0,

        Geltendgemacht = 1,

        /// <summary>Aktenbelegter Datumsvermerk. Kann den Beginn nur nach hinten verschieben.</summary>
        Bestaetigt = 2
    }

    /// <summary>Warum ein Verzugsbeginn vom Tag nach der Fälligkeit abweicht.</summary>
    public enum VerzugsbeginnGrund
    {
        /// <summary>Keine Angabe.</summary>
        Unbekannt = 0,

        Ersatzregel = 1,

        Zahlungsaufschub = 2,

        Zahlungsausschluss = 3,

        Sonstiges = 4
    }

    /// <summary>
    /// Der tageweise zu behandelnde Verzugsbeginn einer Forderung.
    ///
    /// <para>
    /// Vor dem ersten Zinstag läuft kein Verzugszins. Die Ersatzregel ist immer der Tag nach
    /// der Fälligkeit - auch ein Wochenendtag. Ein bestätigter Vermerk ersetzt sie, liegt aber
    /// nie vor diesem Tag.
    /// </para>
    /// </summary>
    /// <param name="ErsterZinstag">Tag, vor dem kein Verzugszins läuft. Nie vor dem Tag nach der Fälligkeit.</param>
    /// <param name="Quelle">Woher der Anfang stammt.</param>
    /// <param name="Grund">Aktenregel; nur bei eigenem Anfang angegeben.</param>
    /// <param name="Beleg">Freier Text des Vermerks.</param>
    /// <param name="VorFaelligkeitBegrenzt">Der bestätigte Tag lag vor dem Tag nach der Fälligkeit und wurde auf diesen angehoben.</param>
    public sealed record Verzugsbeginn(
        DateTime ErsterZinstag,
        VerzugsbeginnQuelle Quelle,
        VerzugsbeginnGrund? Grund = null,
        string? Beleg = null,
        DateTime? BestaetigtAm = null,
        Guid? BestaetigtVon = null,
        bool VorFaelligkeitBegrenzt = false)
    {
        public bool IstBestaetigt => Quelle == VerzugsbeginnQuelle.Bestaetigt;

        /// <summary>Der stets zulässige Anfang: der Tag nach der Fälligkeit.</summary>
        public static Verzugsbeginn Angenommen(DateTime faellig) =>
            new(faellig.Date.AddDays(1), VerzugsbeginnQuelle.Angenommen);

        /// <summary>
        /// Der gültige Anfang: ein bestätigtes Datum ersetzt den der Ersatzregel, liegt aber
        /// nie vor dem Tag nach der Fälligkeit.
        /// </summary>
        public static Verzugsbeginn Ermittle(DateTime faellig, VerzugsbeginnVermerk? bestaetigt)
        {
            // Only the date part of the due date counts, so a due time of day never shifts the
            // default start.
            Verzugsbeginn angenommen = Angenommen(faellig);
            // A missing or revoked note, or one with a year up to 1900, falls back to the default
            // rule. This includes a revocation without a date, which is read as DateTime.MinValue.
            if (bestaetigt is null || bestaetigt.Widerrufen || bestaetigt.Tag.Year <= 1900)
                return angenommen;

            DateTime tag = bestaetigt.Tag.Date;
            // With the due date on the 10th, the default start is the 11th. A confirmed 8th is
            // lifted to the 11th and flagged as limited, while a confirmed 20th stays the 20th.
            bool begrenzt = tag < angenommen.ErsterZinstag;

            // The source stays Bestaetigt even when the day was lifted, so the note's reason, text
            // and author are kept.
            return new Verzugsbeginn(
                begrenzt ? angenommen.ErsterZinstag : tag,
                VerzugsbeginnQuelle.Bestaetigt,
                bestaetigt.Grund,
                bestaetigt.Beleg,
                bestaetigt.Am,
                bestaetigt.Benutzer,
                begrenzt);
        }
    }
}
