using System;

namespace BribeRio.Database
{
    /// <summary>
    /// Signalisiert, dass die Sitzung zur Datenbank abgelaufen ist.
    /// </summary>
    public class SitzungAbgelaufenException : InvalidOperationException
    {
        /// <summary>
        /// Derives from InvalidOperationException, so existing catches for that type also catch it.
        /// </summary>
        public SitzungAbgelaufenException(string message) : base(message) { }

        public SitzungAbgelaufenException(string message, Exception innerException) : base(message, innerException) { }
    }
}
