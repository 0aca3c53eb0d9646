namespace BribeRio.SharedModels.Einkauf;

/// <summary>Breite und Höhe eines Bildes in Pixeln.</summary>
public sealed record EinkaufBildGroesse(int Breite, int Hoehe);
