/*
 * Splits the shipment's properties into fields the shipping form edits and system fields owned by
 * the stored record, and copies the system fields from a saved shipment onto an incoming one. Both
 * lists hold property names through nameof, so renaming a property keeps them in step at compile
 * time. UebernimmSystemfelder assigns the fields named in Systemfelder one by one. The list and
 * the assignments are kept separately, so adding a system field means changing both.
 */
namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Welche Felder die Versandmaske nutzt — der Rest kommt aus dem Bestand.
/// </summary>
public static class ShipmentSystemfelder
{
    /// <summary>
    /// UebernimmSystemfelder assigns none of these properties, so their values stay as the edited
    /// shipment carries them.
    /// </summary>
    public static readonly IReadOnlyList<string> Maskenfelder = new[]
    {
        nameof(Shipment.CarrierId),
        nameof(Shipment.VersandServiceId),
        nameof(Shipment.EmpfaengerFirma),
        nameof(Shipment.EmpfaengerName),
        nameof(Shipment.EmpfaengerStrasse),
        nameof(Shipment.EmpfaengerPlz),
        nameof(Shipment.EmpfaengerOrt),
        nameof(Shipment.EmpfaengerLandCode),
        nameof(Shipment.EmpfaengerTelefon),
        nameof(Shipment.EmpfaengerEmail),
        nameof(Shipment.IstBlindversand),
        nameof(Shipment.IstExpress),
        nameof(Shipment.VersandkostenIst),
        nameof(Shipment.GesamtgewichtKg),
        nameof(Shipment.BemerkungIntern),
        nameof(Shipment.BemerkungLager),
        nameof(Shipment.EmpfaengerTypCode),
        nameof(Shipment.EmpfaengerPostnummer),
        nameof(Shipment.EmpfaengerPackstationNr),
        nameof(Shipment.EmpfaengerFilialNr),
        nameof(Shipment.EmpfaengerName3),
        nameof(Shipment.EmpfaengerAdresszusatz1),
        nameof(Shipment.EmpfaengerAdresszusatz2),
        nameof(Shipment.EmpfaengerDispatchingInfo),
        nameof(Shipment.Kostenstelle),
        nameof(Shipment.Wunschnachbar),
        nameof(Shipment.Ablageort),
        nameof(Shipment.IdentCheckAktiv),
        nameof(Shipment.IdentCheckVorname),
        nameof(Shipment.IdentCheckNachname),
        nameof(Shipment.IdentCheckGeburtsdatum),
        nameof(Shipment.IdentCheckMindestalter),
        nameof(Shipment.ZusatzversicherungBetrag),
        nameof(Shipment.ZusatzversicherungWaehrung),
        nameof(Shipment.NachnahmeVerwendungszweck1),
        nameof(Shipment.NachnahmeVerwendungszweck2),
        nameof(Shipment.DhlOptionenJson),
        nameof(Shipment.AbsenderProfilId),
    };

    /// <summary>
    /// Names the properties that UebernimmSystemfelder copies from the stored shipment. Each name
    /// matches one assignment there, in the same order.
    /// </summary>
    public static readonly IReadOnlyList<string> Systemfelder = new[]
    {
        nameof(Shipment.FirmaId),
        nameof(Shipment.UserId),
        nameof(Shipment.ShipmentNr),
        nameof(Shipment.Status),
        nameof(Shipment.LagerortId),
        nameof(Shipment.EmpfaengerBundesland),
        nameof(Shipment.VersandkostenSoll),
        nameof(Shipment.NachnahmeBetrag),
        nameof(Shipment.ReferenzDokumentNr),
        nameof(Shipment.ReferenzBestellNr),
        nameof(Shipment.ReferenzKundenNr),
        nameof(Shipment.EbayOrderId),
        nameof(Shipment.ErstelltAm),
        nameof(Shipment.GeaendertAm),
        nameof(Shipment.ErstelltVon),
        nameof(Shipment.VersendetAm),
        nameof(Shipment.RowVersion),
    };

    public static void UebernimmSystemfelder(Shipment ziel, Shipment gespeichert)
    {
        // Both arguments are required; unlike the position helpers, a null here throws instead of
        // being skipped.
        if (ziel == null)
        {
            throw new ArgumentNullException(nameof(ziel));
        }

        if (gespeichert == null)
        {
            throw new ArgumentNullException(nameof(gespeichert));
        }

        // Ownership, numbering, status and references come from the stored record, so any values
        // the form sends for them are overwritten.
        ziel.FirmaId = gespeichert.FirmaId;
        ziel.UserId = gespeichert.UserId;
        ziel.ShipmentNr = gespeichert.ShipmentNr;
        ziel.Status = gespeichert.Status;
        ziel.LagerortId = gespeichert.LagerortId;
        ziel.EmpfaengerBundesland = gespeichert.EmpfaengerBundesland;
        ziel.VersandkostenSoll = gespeichert.VersandkostenSoll;
        ziel.NachnahmeBetrag = gespeichert.NachnahmeBetrag;
        ziel.ReferenzDokumentNr = gespeichert.ReferenzDokumentNr;
        ziel.ReferenzBestellNr = gespeichert.ReferenzBestellNr;
        ziel.ReferenzKundenNr = gespeichert.ReferenzKundenNr;
        ziel.EbayOrderId = gespeichert.EbayOrderId;
        // Timestamps and the creator are kept from storage as well. GeaendertAm is copied as
        // stored, not set to the current time.
        ziel.ErstelltAm = gespeichert.ErstelltAm;
        ziel.GeaendertAm = gespeichert.GeaendertAm;
        ziel.ErstelltVon = gespeichert.ErstelltVon;
        ziel.VersendetAm = gespeichert.VersendetAm;
        // RowVersion is taken from the stored shipment rather than from the incoming one.
        ziel.RowVersion = gespeichert.RowVersion;
    }
}
