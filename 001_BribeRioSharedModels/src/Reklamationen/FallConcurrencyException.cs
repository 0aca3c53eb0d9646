using System;

namespace BribeRio.SharedModels.Reklamationen
{
    /// <summary>
    /// Wird geworfen, wenn ein Fall wegen der optimistischen
    /// Concurrency-Pruefung nicht gespeichert werden konnte.
    /// </summary>
    public sealed class FallConcurrencyException : Exception
    {
        public FallConcurrencyException(string nachricht) : base(nachricht) { }
        /// <summary>
        /// Keeps the underlying error as InnerException, so its details stay available to whoever
        /// catches this.
        /// </summary>
        public FallConcurrencyException(string nachricht, Exception inner) : base(nachricht, inner) { }
    }
}
