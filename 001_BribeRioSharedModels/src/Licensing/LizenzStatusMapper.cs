using System;

namespace BribeRio.SharedModels.Licensing;

/// <summary>
/// Uebersetzt den Serverstatus der Pruefung nach <see cref="LicenseKeyStatusEvaluator"/>
/// in das anwendungsseitige <see cref="LizenzAnzeigeStatus"/> und liefert die lokale
/// Vorpruefung des Schluessels, ohne den Server zu fragen.
/// </summary>
public static class LizenzStatusMapper
{
    /// <summary>
    /// Meldet einen lokal bestimmbaren Fall, oder null, wenn eine Server-Pruefung
    /// noetig ist.
    /// </summary>
    public static LizenzAnzeigeStatus? ClassifyLocal(string? lizenzkey)
    {
        // An empty or whitespace key is classified without asking the server.
        if (string.IsNullOrWhiteSpace(lizenzkey))
            return LizenzAnzeigeStatus.KeinSchluessel;
        // A key that parses as a Guid after trimming is also shown as KeinSchluessel.
        if (Guid.TryParse(lizenzkey.Trim(), out _))
            return LizenzAnzeigeStatus.KeinSchluessel;
        // Null means only the server status can decide. FromServerStatus maps a null or unknown
        // status to Unbekannt, the same as NotFound.
        return null;
    }

    /// <summary>
    /// Muss mit <see cref="LicenseKeyStatusEvaluator"/> uebereinstimmen.
    /// </summary>
    public static LizenzAnzeigeStatus FromServerStatus(string? serverStatus) => serverStatus switch
    {
        LicenseKeyStatusEvaluator.Valid => LizenzAnzeigeStatus.Gueltig,
        LicenseKeyStatusEvaluator.Expired => LizenzAnzeigeStatus.Abgelaufen,
        LicenseKeyStatusEvaluator.Revoked => LizenzAnzeigeStatus.Widerrufen,
        LicenseKeyStatusEvaluator.NotActivated => LizenzAnzeigeStatus.NichtEingeloest,
        LicenseKeyStatusEvaluator.NotFound => LizenzAnzeigeStatus.Unbekannt,
        _ => LizenzAnzeigeStatus.Unbekannt,
    };
}
