/*
 * Signals that the database has no setup for document requests. The message is fixed; only the
 * inner exception varies.
 */
using System;

namespace BribeRio.Database.SqlRepository;
public sealed class BelegAnforderungNichtEingerichtetException : Exception
{
    public BelegAnforderungNichtEingerichtetException(Exception? innen = null)
        : base("Beleg-Anfragen sind in dieser Datenbank nicht eingerichtet (Migration 362 fehlt).", innen)
    {
    }
}
