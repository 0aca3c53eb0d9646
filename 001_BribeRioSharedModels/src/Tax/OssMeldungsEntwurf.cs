using System;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Neuaufbau einer gespeicherten OSS-Meldung (reine Regeln).
    ///
    /// Ein noch nicht uebermittelter Entwurf wird ersetzt, wenn sich die zugrunde liegenden Belege aendern.
    /// Was noch nicht abgegeben ist, wird neu aufgebaut; eine uebermittelte Meldung bleibt unveraendert (§18j UStG).
    /// </summary>
    public static class OssMeldungsEntwurf
    {
        /// <summary>
        /// Entscheidet, ob eine neue Berechnung eine vorhandene Meldung ersetzen darf.
        /// </summary>
        /// <returns>Der Status der vorhandenen Meldung (ohne Status: Entwurf).</returns>
        /// <exception cref="InvalidOperationException">
        /// Wenn die vorhandene Meldung bereits abgegangen ist, keine Id hat oder zu einem anderen Zeitraum oder Verfahren gehoert.
        /// </exception>
        public static string PruefeErsetzbar(OssReturn vorhanden, OssReturn neu)
        {
            if (vorhanden is null) throw new ArgumentNullException(nameof(vorhanden));
            if (neu is null) throw new ArgumentNullException(nameof(neu));

            // Refuses from Uebermittelt onwards; an unreadable status counts as Entwurf and
            // passes.
            var status = OssMeldungsWorkflow.Aktuell(vorhanden);
            if (!OssMeldungsWorkflow.DarfNeuAggregieren(status))
            {
                throw new InvalidOperationException(
                    $"Eine Meldung im Status {status} wird nicht neu aufgebaut. Nach der Uebermittlung " +
                    "bleibt sie unveraendert; Abweichungen gehoeren in eine Berichtigung in einer spaeteren Meldung (§18j UStG).");
            }

            // Only a stored return with a positive Id can be replaced.
            if (vorhanden.Id <= 0)
            {
                throw new InvalidOperationException("Die vorhandene Meldung hat keine Id.");
            }

            // Year and quarter must match exactly, while the procedure is compared ignoring case.
            if (neu.Jahr != vorhanden.Jahr || neu.Quartal != vorhanden.Quartal
                || !string.Equals(neu.Verfahren, vorhanden.Verfahren, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Neuaufbau nur fuer denselben Zeitraum und dasselbe Verfahren: vorhanden {vorhanden.Verfahren} " +
                    $"{vorhanden.Jahr}/Q{vorhanden.Quartal}, neu {neu.Verfahren} {neu.Jahr}/Q{neu.Quartal}.");
            }

            // Returns the stored string unchanged, even an unreadable one; only a blank status
            // becomes Entwurf.
            return string.IsNullOrWhiteSpace(vorhanden.Status) ? OssReturnStatus.Entwurf.ToString() : vorhanden.Status;
        }

        /// <summary>
        /// Die neu aufgebaute Meldung in die Id und Firma der vorhandenen einkleiden.
        ///
        /// Der Status beginnt wieder im Entwurf; Pruef-, Freigabe- und Exportvermerke werden geleert.
        /// </summary>
        public static OssReturn AlsGespeichert(OssReturn vorhanden, OssReturn neu)
        {
            // Replaceability is not checked here; PruefeErsetzbar decides that. Fields are set on
            // the result of Kopie, not on neu.
            var kopf = neu.Kopie();
            kopf.Id = vorhanden.Id;
            kopf.FirmaId = vorhanden.FirmaId;
            // A rebuilt return starts over, so an earlier check, release or export has to be done
            // again.
            kopf.Status = OssReturnStatus.Entwurf.ToString();
            kopf.GepruefeAm = null;
            kopf.GepruefeVon = null;
            kopf.FreigegebenAm = null;
            kopf.FreigegebenVon = null;
            kopf.ExportiertAm = null;
            kopf.ExportiertVon = null;
            // Cleared together with the export stamps because they belong to an export of the old
            // figures.
            kopf.ExportHash = null;
            kopf.CsvVersion = null;
            return kopf;
        }
    }

    /// <summary>
    /// Ergebnis eines Statuswechsels mit Berechtigungs- und Vier-Augen-Pruefung.
    /// </summary>
    public sealed class OssStatuswechselErgebnis
    {
        public bool Erfolgreich { get; init; }
        public OssReturnStatus Von { get; init; }
        public OssReturnStatus Nach { get; init; }
        public OssBerechtigungsErgebnis Berechtigung { get; init; } = OssBerechtigungsErgebnis.Ok();
        /// <summary>
        /// Null when a transition changed nothing.
        /// </summary>
        public OssAuditEintrag? Protokoll { get; init; }
    }
}
