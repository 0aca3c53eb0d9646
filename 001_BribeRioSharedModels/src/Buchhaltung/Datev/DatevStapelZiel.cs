namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Wohin der Buchungsstapel geht (DatevStapelEingabe.Ziel). Die Werte legt der Export fest;
/// in diesem Teil wird keiner gelesen.
/// </summary>
public enum DatevStapelZiel
{
}
