/*
 * Shipment states numbered in steps of ten, from Entwurf (0) to Storniert (100); the gaps leave
 * free numbers between states, and comparisons by value follow the declared order, e.g. Versendet
 * (50) < Zugestellt (70).
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ShipmentStatus
{
    [Description("Entwurf")]
    Entwurf = 0,

    [Description("Offen")]
    Offen = 10,

    [Description("In Bearbeitung")]
    InBearbeitung = 20,

    [Description("Gepackt")]
    Gepackt = 30,

    [Description("Label erstellt")]
    LabelErstellt = 40,

    [Description("Versendet")]
    Versendet = 50,

    [Description("In Zustellung")]
    InZustellung = 60,

    [Description("Zugestellt")]
    Zugestellt = 70,

    [Description("Zustellproblem")]
    Zustellproblem = 80,

    [Description("Retour")]
    Retour = 90,

    [Description("Storniert")]
    Storniert = 100
}
