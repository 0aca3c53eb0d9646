/*
 * Turns typed inventory count text into an empty, valid or invalid result and turns a number back
 * into text. Lesen trims the input and accepts only ASCII digits that fit an int. ZeigtSchon uses
 * Lesen to check whether a text already shows a given quantity.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Lager.Inventur;


public sealed record InventurMengenEingabeErgebnis(
    InventurMengenEingabeArt Art,
    int? Menge)
{
    public bool IstLeer => Art == InventurMengenEingabeArt.Leer;

    public bool IstGueltig => Art == InventurMengenEingabeArt.Gueltig;

    public bool IstUngueltig => Art == InventurMengenEingabeArt.Ungueltig;
}


public static class InventurMengenEingabe
{
    private static readonly InventurMengenEingabeErgebnis LeerErgebnis =
        new(InventurMengenEingabeArt.Leer, null);

    private static readonly InventurMengenEingabeErgebnis UngueltigErgebnis =
        new(InventurMengenEingabeArt.Ungueltig, null);

    public static InventurMengenEingabeErgebnis Lesen(string text)
    {
        var roh = (text ?? "").Trim();

        if (roh.Length == 0)
        {
            return LeerErgebnis;
        }

        foreach (var zeichen in roh)
        {
            // Signs, inner spaces and separators are rejected, so "-5" and "1 000" are invalid.
            if (zeichen < '0' || zeichen > '9')
            {
                return UngueltigErgebnis;
            }
        }

        // Digits alone can still overflow: "3000000000" exceeds int.MaxValue and fails here.
        if (!int.TryParse(
                roh,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var menge))
        {
            return UngueltigErgebnis;
        }

        return new InventurMengenEingabeErgebnis(
            InventurMengenEingabeArt.Gueltig,
            menge);
    }

    public static string Text(int? menge)
    {
        return menge?.ToString(CultureInfo.InvariantCulture) ?? "";
    }

    public static bool ZeigtSchon(string text, int? menge)
    {
        var ergebnis = Lesen(text);

        // A null quantity matches only blank text, while leading zeros still match, so "007" shows
        // 7.
        if (menge is not { } wert)
        {
            return ergebnis.IstLeer;
        }

        return ergebnis.IstGueltig
               && ergebnis.Menge == wert;
    }
}
