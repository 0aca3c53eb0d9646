/*
 * Validates a scrap booking for a repair and records it through the database's machine-management
 * API. It then copies the returned totals and closing fields back onto the in-memory repair
 * object. It returns false without touching the repair when the input is rejected or the database
 * returns nothing.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.Maschinenverwaltung
{
    public static class ServiceAuftragAusschussService
    {
        public static async Task<bool> BucheAsync(
            IBribeRioDatabase db,
            Reparatur reparatur,
            decimal menge,
            int? mitarbeiterId,
            string mitarbeiterName,
            DateTime zeitpunkt,
            Guid requestId)
        {
            ArgumentNullException.ThrowIfNull(db);
            ArgumentNullException.ThrowIfNull(reparatur);

            // A non-positive repair id, an empty request id, or a quantity like 0.0005 (four
            // decimals) is rejected before any database call.
            if (reparatur.Id <= 0 || requestId == Guid.Empty
                || !AusschussBuchungRegeln.IstPersistierbar(menge))
                return false;

            var gebucht = await db.Maschinenverwaltung.BucheAusschussAsync(
                reparatur.Id, menge, mitarbeiterId,
                mitarbeiterName?.Trim() ?? "", zeitpunkt, requestId);

            // A null result means nothing was booked, so the repair keeps its old values.
            if (gebucht is null) return false;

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
}
