/*
 * Books a scrap quantity for a repair order. The input is checked first, the booking goes to the
 * database layer, and the stored results are copied back onto the caller's Reparatur object.
 * Returns false when the input is rejected or the database returns no result, and leaves the
 * object unchanged in both cases.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.Maschinenverwaltung;

public static class ServiceAuftragAusschussService
{
    public static async Task<bool> BucheAsync(
        IBribeRioDatabase db,
        Reparatur reparatur,
        decimal menge,
        int? mitarbeiterId,
        string? mitarbeiterName,
        DateTime zeitpunkt,
        Guid requestId)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(reparatur);

        // These checks run before any database call, so an id of zero, an empty request id or a
        // quantity such as 1.2345 returns false at once.
        if (reparatur.Id <= 0 || requestId == Guid.Empty || !AusschussBuchungRegeln.IstPersistierbar(menge))
            return false;

        var gebucht = await db.Maschinenverwaltung.BucheAusschussAsync(
            reparatur.Id,
            menge,
            mitarbeiterId,
            mitarbeiterName?.Trim() ?? "",
            zeitpunkt,
            requestId);
        if (gebucht is null)
            return false;

        // The server's totals, status and closing fields overwrite the local ones, so the object
        // matches what was stored and not merely the requested quantity.
        reparatur.GesamtMenge = gebucht.GesamtMenge;
        reparatur.AusschussMenge = gebucht.AusschussMenge;
        reparatur.Status = gebucht.Status;
        reparatur.AbschlussErgebnis = gebucht.AbschlussErgebnis;
        reparatur.Abschlussdatum = gebucht.Abschlussdatum;
        reparatur.TatsaechlicheEndzeit = gebucht.TatsaechlicheEndzeit;
        reparatur.AbschlussGrund = gebucht.AbschlussGrund;
        reparatur.GeaendertAm = gebucht.GeaendertAm;
        return true;
    }
}
