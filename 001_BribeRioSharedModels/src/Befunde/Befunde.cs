/*
 * String constants for the kind of a finding and for how far a check covered its data; as
 * lower-case snake_case text they must match exactly wherever they are compared.
 */
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Befunde;

public static class Befundart
{
    public const string Datenfehler = "datenfehler";
    public const string Vorgang = "vorgang";
    public const string NichtPruefbar = "nicht_pruefbar";
}

public static class Abdeckungsstatus
{
    public const string Geprueft = "geprueft";
    public const string Teilweise = "teilweise";
    public const string NichtGeprueft = "nicht_geprueft";
    public const string Fehler = "fehler";
}
