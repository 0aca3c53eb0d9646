using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status einer Versandabwicklung
/// </summary>
public enum ShipmentStatus
{
    /// <summary>Entwurf - Erste Ablage</summary>
    [Description("Entwurf")]
    Entwurf = 0,

    /// <summary>Offen - Versand erstellt, noch nicht gepackt/verschickt</summary>
    [Description("Offen")]
    Offen = 10,

    /// <summary>In Bearbeitung - Wird gerade gepackt/vorbereitet</summary>
    [Description("In Bearbeitung")]
    InBearbeitung = 20,

    /// <summary>Gepackt - Paket ist fertig, wartet auf Versand</summary>
    [Description("Gepackt")]
    Gepackt = 30,

    /// <summary>Label erstellt - Versandlabel ist vorhanden</summary>
    [Description("Label erstellt")]
    LabelErstellt = 40,

    /// <summary>Versendet - Paket wurde dem Frachtführer übergeben</summary>
    [Description("Versendet")]
    Versendet = 50,

    /// <summary>In Zustellung - Paket ist unterwegs zum Empfänger</summary>
    [Description("In Zustellung")]
    InZustellung = 60,

    /// <summary>Zugestellt - Paket wurde erfolgreich zugestellt</summary>
    [Description("Zugestellt")]
    Zugestellt = 70,

    /// <summary>Zustellproblem - Problem bei der Auslieferung</summary>
    [Description("Zustellproblem")]
    Zustellproblem = 80,

    /// <summary>Retour - Paket wird zurückgesendet</summary>
    [Description("Retour")]
    Retour = 90,

    /// <summary>Storniert - Versand wurde abgebrochen</summary>
    [Description("Storniert")]
    Storniert = 100
}
