using System.ComponentModel;
using System.Reflection;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Die Beschriftungen der Inventur — an <em>einer</em> Stelle.
/// 
/// <para>Der Text kommt aus dem <see cref="DescriptionAttribute"/> des
/// Enum-Werts; fehlt es, wird der Name des Werts verwendet.</para>
/// </summary>
public static class InventurTexte
{
    public static string GrundLabel(InventurAbweichungsGrund grund)
        => Beschreibung(grund);

    public static string StatusLabel(InventurStatus status)
        => Beschreibung(status);

    public static string TypLabel(InventurTyp typ)
        => Beschreibung(typ);

    /// <summary>
    /// A value without a declared member, such as a cast number or combined flags, finds no field,
    /// so its ToString text is returned. For example, (InventurStatus)99 gives "99".
    /// </summary>
    private static string Beschreibung<TEnum>(TEnum wert) where TEnum : struct, Enum
    {
        var name = wert.ToString();
        var feld = typeof(TEnum).GetField(name);
        var attribut = feld?.GetCustomAttribute<DescriptionAttribute>();

        return attribut?.Description ?? name;
    }
}
