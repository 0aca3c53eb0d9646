/*
 * Exception for a session the server rejected; as an InvalidOperationException it is also caught
 * by handlers for that base type.
 */
using System;

namespace BribeRio.Database
{
    /// <summary>
    /// Die Sitzung wurde vom Server abgelehnt.
    /// </summary>
    public class SitzungAbgelaufenException : InvalidOperationException
    {
        public SitzungAbgelaufenException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying error as InnerException.
        /// </summary>
        public SitzungAbgelaufenException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
