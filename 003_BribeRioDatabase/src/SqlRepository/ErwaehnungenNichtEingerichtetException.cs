namespace BribeRio.Database.SqlRepository;

/// <summary>Die Datenbank kennt die Tabelle nicht — die Migration 365 ist noch nicht eingespielt.</summary>
public sealed class ErwaehnungenNichtEingerichtetException : Exception
{
    /// <summary>
    /// innen can carry the underlying database error that revealed the missing table.
    /// </summary>
    public ErwaehnungenNichtEingerichtetException(Exception? innen = null)
        : base("Erwähnungen in Kommentaren sind in dieser Datenbank nicht eingerichtet (Migration 365 fehlt).", innen)
    { }
}
