/*
 * Holds an AI verdict on a document: availability, call and token counts, stage, confidence,
 * reasoning, extracted fields, addressee, document type, where the invoice lies and notes.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Urteil einer Rechnungsradar-KI-Anfrage.
/// </summary>
public sealed class RadarKiUrteil
{
    public bool Verfuegbar { get; set; }

    public string PortalLink { get; set; }

    public int Aufrufe { get; set; }

    public int EingabeTokens { get; set; }

    public int AusgabeTokens { get; set; }
    /// <summary>
    /// The defaults describe an undecided verdict: stage Unsicher, addressee "unklar", type
    /// "sonstiges" and location "nirgends".
    /// </summary>
    public RechnungsStufe Stufe { get; set; } = RechnungsStufe.Unsicher;
    public double Sicherheit { get; set; }
    public string Begruendung { get; set; } = "";
    public RechnungsFelder Felder { get; set; } = new();

    public string Adressat { get; set; } = "unklar";

    public string AdressatBegruendung { get; set; } = "";

    public string Dokumentart { get; set; } = "sonstiges";

    public string RechnungLiegtWo { get; set; } = "nirgends";

    public List<string> Hinweise { get; set; } = [];
}
