using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Except for LabelPdf and GesicherteDateien, reference members start as null.
/// RetourLabelEintrag.Aus turns nulls, blanks and empty arrays into its own empty values.
/// </summary>
public class RetourLabelResult
{
    public bool Erfolg { get; set; }

    /// <summary>
    /// Sendung liegt im Carrier-System, die Ergebnisantwort kam aber nicht an
    /// (Ergebnissynchronisation): NICHT erneut erstellen, sondern per
    /// Bestandsabgleich herausholen — ein erneuter Aufruf würde Duplikat mit
    /// Doppelkosten erzeugen (San-Juan-Nachvollzug).
    /// Die in <see cref="FehlerMeldung"/> genannte Auftragsreferenz reicht als
    /// Suchtext; was nach dem Abruf noch fehlt, ergänzt der Rückkanal von selbst.
    /// </summary>
    public bool ErgebnisUnbekannt { get; set; }

    public string FehlerMeldung { get; set; }

    public string TrackingNummer { get; set; }

    public string CarrierReferenz { get; set; }

    /// <summary>
    /// Starts as an empty array, not null; RetourLabelEintrag.Aus treats an empty array as no PDF.
    /// </summary>
    public byte[] LabelPdf { get; set; } = Array.Empty<byte>();

    /// <summary>ZPL-Druckrohling des Hinweg-Etiketts (Retouren-Drucker);
    /// wird als label_zpl am retour_shipments-Datensatz geparkt.</summary>
    public string LabelZpl { get; set; }

    /// <summary>PNG-Bytes des Retouren-QR-Codes (optional).</summary>
    public byte[] QrCodePng { get; set; }

    /// <summary>Retouren-Link hinter dem QR-Code (optional).</summary>
    public string QrLink { get; set; }

    /// <summary>Gueltig-bis des QR-Codes (optional).</summary>
    public DateTime? QrGueltigBis { get; set; }

    /// <summary>Globaler Carrier-Schlüssel, getrennt von der Inlands-Sendungsnummer (optional).</summary>
    public string InternationaleSendungsnummer { get; set; }

    public string EintragFehler { get; set; }

    public string GesichertIn { get; set; }

    public string SicherungsFehler { get; set; }

    public List<string> GesicherteDateien { get; set; } = new();
}
