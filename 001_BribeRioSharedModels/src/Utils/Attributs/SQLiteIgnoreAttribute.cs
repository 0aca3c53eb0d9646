using System;

namespace BribeRio.SharedModels.Utils.Attributs
{
    /// <summary>
    /// Die Eigenschaft wird im lokalen SQLite-Speicher nicht abgelegt.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class SQLiteIgnoreAttribute : Attribute
    {
    }
}
