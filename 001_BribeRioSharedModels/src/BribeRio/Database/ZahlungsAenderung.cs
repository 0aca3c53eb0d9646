/*
 * Kinds of change to a payment: creation, modification and deletion.
 */
namespace BribeRio.Database;

public enum ZahlungsAenderung { Anlage, Aenderung, Loeschung }
