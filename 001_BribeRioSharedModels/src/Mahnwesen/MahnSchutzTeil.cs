/*
 * Text keys that name parts of the dunning schema. Each value starts with the number that also
 * appears in its constant name, except SchemaCache. Because they are consts, their values are
 * inlined into callers, so any caller must be rebuilt after a value changes.
 */
namespace BribeRio.SharedModels.Mahnwesen;

public static class MahnSchutzTeil
{
    public const string M275Spalten = "275.spalten";

    public const string M275Check = "275.check";

    public const string M275Index = "275.index";

    public const string M276Tabelle = "276.tabelle";

    public const string M276Eindeutig = "276.eindeutig";

    public const string M276Rls = "276.rls";

    public const string M276Trigger = "276.trigger";

    public const string M276Funktion = "276.funktion";

    public const string M270Tabelle = "270.tabelle";

    public const string SchemaCache = "schema_cache";
}
