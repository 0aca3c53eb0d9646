using System;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Unstrittiger Kern eines Retoure-Label-Ergebnisses aus Sicht des
    /// Eintrags: Tracking, PDF-Rohling, ZPL-Druckrohling und
    /// Carrier-seitigen Rückscan-QR – leere Texte und Byte-Listen gelten
    /// als nichts, eine Null-Referenz als Programmierfehler.
    /// </summary>
    public sealed class RetourLabelEintrag
    {
        /// <summary>
        /// Never null after Aus: a missing tracking number becomes "" and any other value is
        /// trimmed.
        /// </summary>
        public string TrackingNummer { get; init; } = "";

        /// <summary>Null = kein PDF mitgegeben.</summary>
        public byte[]? LabelPdf { get; init; }

        /// <summary>Null = nichts mitgegeben (Carrier liefert standardmäßig kein ZPL).</summary>
        public string? LabelZpl { get; init; }

        /// <summary>
        /// Null when no QR bytes or only an empty array were given; Aus sets QrGueltigBis only when
        /// this is not null.
        /// </summary>
        public byte[]? QrCodePng { get; init; }

        /// <summary>Retouren-Link hinter dem QR-Code (optional).</summary>
        public string? QrLink { get; init; }

        /// <summary>Gueltig-bis des QR-Codes (optional).</summary>
        public DateTime? QrGueltigBis { get; init; }

        /// <summary>Carrier-Schlüssel (globale IPI-Nummer), getrennt von der Inlands-Sendungsnummer (optional).</summary>
        public string? InternationaleSendungsnummer { get; init; }

        /// <summary>
        /// Baut aus einem Carrier-Ergebnis den eintragsseitigen Kern.
        /// </summary>
        public static RetourLabelEintrag Aus(RetourLabelResult ergebnis)
        {
            // Only a null argument throws; null or blank members inside the result are normalised
            // below.
            if (ergebnis == null)
                throw new ArgumentNullException(nameof(ergebnis));

            // Blank strings and zero-length arrays become null. The PDF and QR arrays are the same
            // instances as in the result, not copies. LabelZpl is kept untrimmed, while QrLink and
            // the international number are trimmed. QrGueltigBis drops the time of day, so 18:30
            // on a given day becomes midnight of that day, and it is null without QR bytes even
            // when the carrier sent a date.
            return new RetourLabelEintrag
            {
                TrackingNummer = (ergebnis.TrackingNummer ?? "").Trim(),
                LabelPdf = ergebnis.LabelPdf is { Length: > 0 } pdf ? pdf : null,
                LabelZpl = string.IsNullOrWhiteSpace(ergebnis.LabelZpl) ? null : ergebnis.LabelZpl,
                QrCodePng = ergebnis.QrCodePng is { Length: > 0 } qr ? qr : null,
                QrLink = string.IsNullOrWhiteSpace(ergebnis.QrLink) ? null : ergebnis.QrLink.Trim(),
                // Die Gueltig-bis-Angabe gehoert nur zu einem mitgegebenen QR-Code.
                QrGueltigBis = ergebnis.QrCodePng is { Length: > 0 }
                    ? ergebnis.QrGueltigBis?.Date
                    : null,
                InternationaleSendungsnummer = string.IsNullOrWhiteSpace(ergebnis.InternationaleSendungsnummer)
                    ? null
                    : ergebnis.InternationaleSendungsnummer.Trim(),
            };
        }
    }
}
