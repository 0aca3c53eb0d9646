/*
 * Where workshop revenue comes from: invoice, credit note, goodwill, warranty or other; explicitly
 * numbered 0–4.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums.Werkstatt;

public enum WerkstattErloesQuelle
{
    [Description("Rechnung")]          Rechnung   = 0,
    [Description("Gutschrift")]        Gutschrift = 1,
    [Description("Kulanz")]            Kulanz     = 2,
    [Description("Garantie")]          Garantie   = 3,
    [Description("Sonstiges")]         Sonstiges  = 4
}
