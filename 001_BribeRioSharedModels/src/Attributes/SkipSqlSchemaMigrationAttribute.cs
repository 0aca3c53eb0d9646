using System;

namespace BribeRio.SharedModels.Attributes
{
    /// <summary>
    /// Die Eigenschaft wird bei der SQL-Schemamigration übergangen (keine eigene Spalte).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class SkipSqlSchemaMigrationAttribute : Attribute
    {
    }
}
