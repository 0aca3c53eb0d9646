/*
 * Gathers what a Rechnungsradar AI request needs: document text and file name, mail subject,
 * sender, sender name, body and attachment names, links, and the company's name, address and
 * FirmenUstId. IstMailTriage marks a mail-triage request.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Transportierbare Arbeitsgrundlage einer Rechnungsradar-KI-Frage.
/// </summary>
public sealed class RadarKiAnfrage
{
    public string Text { get; set; } = "";
    public string Dateiname { get; set; } = "";
    public string MailBetreff { get; set; } = "";
    public string MailAbsender { get; set; } = "";
    public string MailAbsenderName { get; set; } = "";
    public string MailText { get; set; } = "";

    public List<string> Anhangsnamen { get; set; } = [];

    public bool IstMailTriage { get; set; }

    public List<RechnungsLink> Links { get; set; } = [];
    public string FirmenName { get; set; } = "";
    public string FirmenAdresse { get; set; } = "";
    public string FirmenUstId { get; set; } = "";
}
