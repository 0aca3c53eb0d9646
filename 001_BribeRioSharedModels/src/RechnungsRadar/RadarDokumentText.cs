/*
 * Holds a finder file's extracted text, optional XML, extraction notes, a possible document-type
 * conflict and whether OCR was used.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>Text und nachweisbare Extraktionsstufen einer Finder-Datei.</summary>
public sealed class RadarDokumentText
{
    public string Text { get; set; } = "";
    public string? Xml { get; set; }
    public List<string> Hinweise { get; set; } = [];

    public string? DokumentartWiderspruch { get; set; }

    public bool MitOcr { get; set; }
}
