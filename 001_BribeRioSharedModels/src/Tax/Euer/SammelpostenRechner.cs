using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Der Rechner eines Sammelposten-Jahrgangs (§ 6 Abs. 2a EStG).
///
/// Der Jahrgang wird gleichmäßig über seine Auflösungsjahre verteilt. Jeder Jahresbetrag wird auf den Cent
/// gerundet, das letzte Jahr trägt den Rest - damit stimmt die Summe der Beträge auf den Cent mit der Summe des
/// Jahrgangs, und der Restbuchwert ist am Ende Null.
/// </summary>
public static class SammelpostenRechner
{
    /// <summary>Die Rechtsgrundlage für die Einträge an der Zeitachse.</summary>
    public const string Grundlage = "§ 6 Abs. 2a EStG";

    /// <summary>
    /// Example: 1000 over 3 years gives 333.33, 333.33 and 333.34, with a residual book value of 0
    /// at the end.
    /// </summary>
    public static IReadOnlyList<AfaScheibe> Aufloesung(SammelpostenJahrgang? jahrgang)
    {
        // An empty, non-positive or yearless vintage yields no slices.
        if (jahrgang is null || jahrgang.Summe <= 0m || jahrgang.AufloesungsJahre <= 0)
        {
            return Array.Empty<AfaScheibe>();
        }

        int jahre = jahrgang.AufloesungsJahre;
        List<AfaScheibe> scheiben = new(jahre);
        decimal verteilt = 0m;
        for (int i = 0; i < jahre; i++)
        {
            bool letzte = i == jahre - 1;
            // Das letzte Jahr trägt den Rest, damit die Rundung keinen Cent übrig lässt.
            decimal betrag = letzte
                ? jahrgang.Summe - verteilt
                : Math.Round(jahrgang.Summe / jahre, 2, MidpointRounding.AwayFromZero);
            verteilt += betrag;
            scheiben.Add(new AfaScheibe
            {
                Wirtschaftsjahr = jahrgang.Wirtschaftsjahr + i,
                Monate = 0,
                Betrag = betrag,
                RestbuchwertDanach = jahrgang.Summe - verteilt
            });
        }

        return scheiben;
    }
}
