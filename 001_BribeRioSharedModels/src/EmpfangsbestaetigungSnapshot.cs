/*
 * Holds the data of one receipt confirmation as a flat, mutable object, with a child list of line
 * items in EmpfangsbestaetigungPositionSnapshot. Neither class has logic: each property is an
 * auto-property, and the defaults are set only once, when an instance is created. Strings start
 * empty rather than null, optional dates start as null, and the item list starts empty. Callers
 * are left to keep related fields consistent.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Vollstaendiger Datenschnappschuss einer Empfangsbestaetigung.
    /// </summary>
    public class EmpfangsbestaetigungSnapshot
    {
        /// <summary>
        /// The id, type and number describe the referenced document separately, and nothing here
        /// checks that they agree with each other.
        /// </summary>
        public long   ReferenzDokumentId  { get; set; }
        public string ReferenzDokumentTyp { get; set; } = "";
        public string ReferenzDokumentNr  { get; set; } = "";

        public string EmpfangsbestaetigungNr    { get; set; } = "";
        /// <summary>
        /// DateTime.Now is read in local time once per new instance, so the default is the
        /// construction moment, not the confirmation date; assigning the property replaces it.
        /// </summary>
        public DateTime EmpfangsbestaetigungDatum { get; set; } = DateTime.Now;

        public EmpfangsbestaetigungArt           BestaetigungsArt { get; set; }
        public EmpfangsbestaetigungAusfuellmodus Ausfuellmodus    { get; set; }

        /// <summary>
        /// Both bounds are optional and independent, and no check enforces ZeitraumVon &lt;=
        /// ZeitraumBis.
        /// </summary>
        public DateTime? ZeitraumVon { get; set; }
        public DateTime? ZeitraumBis { get; set; }

        // Absender
        public string AbsenderFirma   { get; set; } = "";
        public string AbsenderAdresse { get; set; } = "";
        public string AbsenderPlz     { get; set; } = "";
        public string AbsenderOrt     { get; set; } = "";
        public string AbsenderLand    { get; set; } = "";
        public string AbsenderUstId   { get; set; } = "";
        public string AbsenderEoriNr  { get; set; } = "";

        // Empfaenger
        public string EmpfaengerFirma   { get; set; } = "";
        public string EmpfaengerAdresse { get; set; } = "";
        public string EmpfaengerPlz     { get; set; } = "";
        public string EmpfaengerOrt     { get; set; } = "";
        public string EmpfaengerLand    { get; set; } = "";
        public string EmpfaengerUstId   { get; set; } = "";

        // Bestimmungsort
        public string BestimmungsortStrasse { get; set; } = "";
        public string BestimmungsortPlz     { get; set; } = "";
        public string BestimmungsortOrt     { get; set; } = "";
        public string BestimmungsortLand    { get; set; } = "";

        // Belegreferenzen
        public string AuftragNr           { get; set; } = "";
        public string LieferscheinNr      { get; set; } = "";
        public string RechnungNr          { get; set; } = "";
        public string KundenBestellNr     { get; set; } = "";
        public string Versanddienstleister { get; set; } = "";
        public string TrackingNr          { get; set; } = "";
        public string Mrn                 { get; set; } = "";

        // Lieferung
        public DateTime? Versanddatum  { get; set; }
        public DateTime? Empfangsdatum { get; set; }
        public string    Lieferland    { get; set; } = "";

        // Empfangsbestaetigung
        public string Empfangsort  { get; set; } = "";
        /// <summary>
        /// The month is free text rather than a date, so this class enforces no format or range.
        /// </summary>
        public string EmpfangsMonat { get; set; } = "";
        public EmpfangsZustand Zustand { get; set; }
        public string Bemerkung    { get; set; } = "";

        // Unterschrift
        public string    UnterschriftName       { get; set; } = "";
        public string    UnterschriftFunktion   { get; set; } = "";
        public string    UnterschriftUnternehmen { get; set; } = "";
        public string    UnterschriftOrt        { get; set; } = "";
        public DateTime? UnterschriftDatum      { get; set; }

        // Positionsdarstellung
        public bool ZeigeSeriennummer    { get; set; }
        public bool ZeigeZolltarifnummer { get; set; }
        public bool ZeigeUrsprungsland   { get; set; }
        public bool ZeigeGewicht         { get; set; }

        /// <summary>
        /// A new instance gets an empty list, so it is not null after construction, but the public
        /// setter can still replace it with null.
        /// </summary>
        public List<EmpfangsbestaetigungPositionSnapshot> Positionen { get; set; } = new();

        /// <summary>
        /// Each new instance starts at version 1, and this class never reads or compares the value.
        /// </summary>
        public int SnapshotVersion { get; set; } = 1;
    }

    public class EmpfangsbestaetigungPositionSnapshot
    {
        /// <summary>
        /// Pos is a plain number, and neither uniqueness nor order within Positionen is enforced.
        /// </summary>
        public int   Pos                  { get; set; }
        public long  ProduktID            { get; set; }
        public string ArtikelNr           { get; set; } = "";
        public string Bezeichnung         { get; set; } = "";
        /// <summary>
        /// Menge defaults to 1 while GewichtKg defaults to 0, so a new item counts as one unit with
        /// no weight.
        /// </summary>
        public decimal Menge              { get; set; } = 1m;
        public string Einheit             { get; set; } = "";
        public string Seriennummer        { get; set; } = "";
        public string Zolltarifnummer     { get; set; } = "";
        public string Ursprungsland       { get; set; } = "";
        public decimal GewichtKg          { get; set; }
    }
}
