using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Mahnwesen;

namespace BribeRio.Database.Mahnwesen
{
    /// <summary>
    /// Der geltende Mahnleiter der Firma: ihre eingestellten Gebühren, Fristen und Stufen —
    /// und wenn diese nicht lesbar oder nicht gültig sind, die Voreinstellung.
    /// Gelesen wird über <see cref="IMahnVorbereitungRepository"/>.
    /// </summary>
    public sealed record MahnLeiterStand(
        IReadOnlyList<MahnRegel> Regeln,
        MahnEinstellungen Einstellungen,
        string Herkunft,
        string Hinweis)
    {
        /// <summary>Ob der Leiter aus den Einstellungen der Firma stammt.</summary>
        public bool IstFirma => Herkunft == MahnLeiterQuelle.HerkunftFirma;

        /// <summary>Ob der Leiter <b>nicht</b> gelesen werden konnte (→ Voreinstellung).</summary>
        public bool Lesefehler => Hinweis != null;
    }

    /// <summary>
    /// Read failures and invalid stored values end in the default ladder. Only a cancellation of
    /// the token propagates out of the load.
    /// </summary>
    public static class MahnLeiterQuelle
    {
        /// <summary>Kennzeichnung im Stand: die Voreinstellung.</summary>
        public const string HerkunftVoreinstellung = "voreinstellung";
        /// <summary>Kennzeichnung im Stand: die in der Datenbank eingestellte Fassung der Firma.</summary>
        public const string HerkunftFirma = "firma";

        /// <summary>
        /// Der Wortlaut des Rückfalls auf die Voreinstellung.
        /// </summary>
        public const string RueckfallText =
            "es gilt die Voreinstellung (Zahlungserinnerung ab 30, Mahnung 2/3 ab 44/58 Tagen nach Fälligkeit); "
            + "in BribeRio eingestellte Mahnregeln der Firma sind ungeprüft";

        /// <summary>Die Voreinstellung, wie sie BribeRio fest anlegt (keine <i>Einstellung</i> der Firma).</summary>
        public static MahnLeiterStand Voreinstellung(string hinweis = null)
        {
            var einstellungen = MahnEinstellungen.Standard();
            // Every default state carries Herkunft voreinstellung, so IstFirma is false even when
            // no read error occurred.
            return new MahnLeiterStand(einstellungen.Leiter(), einstellungen, HerkunftVoreinstellung, hinweis);
        }

        /// <summary>Der Hinweistext der Antwort, wenn der Leiter <b>nicht</b> gelesen werden konnte.</summary>
        public static string HinweisNichtLesbar(string grund) =>
            "Mahnregeln der Firma nicht lesbar"
            + (string.IsNullOrWhiteSpace(grund) ? "" : " (" + grund.Trim() + ")")
            + " — es gilt die Voreinstellung (Zahlungserinnerung ab 30, Mahnung 2/3 ab 44/58 Tagen nach Fälligkeit); in BribeRio eingestellte Mahnregeln der Firma sind ungeprüft.";

        /// <summary>
        /// Lädt den Leiter der Firma; fehlt er, ist er ungültig oder gehört er zu einer anderen
        /// Firma, gilt die Voreinstellung.
        /// </summary>
        public static async Task<MahnLeiterStand> LadeAsync(IBribeRioDatabase db, CancellationToken ct = default)
        {
            // Cancellation is checked before db is looked at, so a cancelled token throws even
            // without a database.
            ct.ThrowIfCancellationRequested();
            // Without a database or repository, the default applies without a hint, so Lesefehler
            // stays false.
            if (db == null) return Voreinstellung();

            MahnEinstellungen eingestellt;
            int anfrageFirmaId;
            try
            {
                var vorbereitung = db.MahnVorbereitungen;
                if (vorbereitung == null) return Voreinstellung();
                eingestellt = await vorbereitung.LiesEinstellungenAsync(ct).ConfigureAwait(false);
                anfrageFirmaId = db.FirmenModel?.Id ?? 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                return Voreinstellung(HinweisNichtLesbar(ex.Message));
            }

            // Ohne gespeicherte Zeile gilt die Voreinstellung.
            if (eingestellt == null) return Voreinstellung();
            // Day offsets are checked before fees and deadlines, so the hint names the first group
            // found out of range.
            if (!MahnEinstellungen.IstGueltig(
                eingestellt.TageBisErinnerung, eingestellt.AbstandMahnung2, eingestellt.AbstandMahnung3))
            {
                return Voreinstellung(HinweisNichtLesbar(
                    $"gespeicherte Werte {eingestellt.TageBisErinnerung}/{eingestellt.AbstandMahnung2}/{eingestellt.AbstandMahnung3} liegen außerhalb der Grenzen"));
            }
            if (!eingestellt.IstGueltig())
            {
                // Invariant culture keeps the decimal point fixed, e.g. a fee of 5 shows as 5.00.
                return Voreinstellung(HinweisNichtLesbar(
                    string.Format(CultureInfo.InvariantCulture,
                        "gespeicherte Gebühren {0:0.00}/{1:0.00}/{2:0.00} € oder Fristen {3}/{4}/{5} Tage liegen außerhalb der Grenzen",
                        eingestellt.GebuehrErinnerung, eingestellt.GebuehrMahnung2, eingestellt.GebuehrMahnung3,
                        eingestellt.FristErinnerung, eingestellt.FristMahnung2, eingestellt.FristMahnung3)));
            }
            // Die gelesene Zeile muss zur angemeldeten Firma gehören.
            if (anfrageFirmaId > 0 && eingestellt.FirmaId > 0 && eingestellt.FirmaId != anfrageFirmaId)
            {
                // This check applies only when both ids are above zero. A zero firm id on either
                // side lets the row through.
                return Voreinstellung(HinweisNichtLesbar(
                    "die gelesene Zeile gehört zu einer anderen Firma"));
            }

            // The returned state is built from Kopie(), not from the object the repository handed
            // back.
            var kopie = eingestellt.Kopie();
            return new MahnLeiterStand(
                kopie.Leiter(),
                kopie,
                HerkunftFirma,
                null);
        }
    }
}
