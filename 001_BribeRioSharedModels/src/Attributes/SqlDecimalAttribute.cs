using System;

namespace BribeRio.SharedModels.Attributes
{
    /// <summary>
    /// Genauigkeit und Nachkommastellen einer Dezimalspalte in SQL, z. B. [SqlDecimal(18, 2)].
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class SqlDecimalAttribute : Attribute
    {
        public SqlDecimalAttribute(int precision, int scale)
        {
            Precision = precision;
            Scale = scale;
        }

        public int Precision { get; }

        public int Scale { get; }
    }
}
