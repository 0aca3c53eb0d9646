using System;

namespace BribeRio.SharedModels;

/// <summary>
/// Konflikt beim Aktualisieren des Belegzustands. Gegenstandsbezogener Catch statt eines
/// breit gefassten InvalidOperationException-Handlers.
/// </summary>
public sealed class BelegZustandConflictException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException keeps existing broad handlers working, while callers
    /// can catch this conflict specifically to retry.
    /// </summary>
    public BelegZustandConflictException(string nachricht) : base(nachricht)
    {
    }

    public BelegZustandConflictException(string nachricht, Exception inner) : base(nachricht, inner)
    {
    }
}
