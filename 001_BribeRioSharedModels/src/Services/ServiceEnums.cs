/*
 * Result, reason and category enums of the service layer: address and detail corrections, quantity
 * and remainder guards, correction flows, finalization and idempotency outcomes, and the E2a
 * verdicts and UI message codes. Most of them give every member an explicit number. Where
 * NichtGesetzt is 0, a field left at its default reads as not set.
 */
namespace BribeRio.SharedModels.Services
{
    /// <summary>Welche Anschrift eine Berichtigung betrifft.</summary>
    public enum AdressBerichtigungZiel
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no member; Beide = 3 equals
        /// Rechnungsadresse | Lieferadresse numerically, though the type is not marked Flags.
        /// </summary>
        Rechnungsadresse = 1,
        Lieferadresse = 2,
        Beide = 3
    }

    public enum AktivitaetsArt
    {
        Angelegt = 0,
        Geaendert = 1,
        Geloescht = 2
    }

    public enum AngabenBerichtigungsFehler
    {
        NichtGesetzt = 0,
        KeineAngaben = 1,
        FeldFehlt = 2,
        NeuerWertFehlt = 3,
        KundentextFehlt = 4
    }

    public enum AngebotVerlustgrundLuecke
    {
        Keine = 0,
        Grund = 1,
        Bemerkung = 2
    }

    public enum AuftragStornoFolgeArt
    {
        Lieferung = 0,
        Abrechnung = 1,
        Beschaffung = 2,
        Bestaetigung = 3,
        Sonstiges = 4
    }

    /// <summary>
    /// Erlaubt is 0, so an unassigned verdict reads as Erlaubt. The Start codes 26–32 of
    /// E2aUiMeldungCode name the same cases in another order (CompanyLocked comes before
    /// BackupRequired), so converting by a fixed offset does not line up.
    /// </summary>
    public enum E2aAktionsUrteil
    {
        Erlaubt = 0,
        KeinAdministrator = 1,
        SchemaNichtBereit = 2,
        SicherungNichtBestaetigt = 3,
        FirmaGesperrt = 4,
        NichtsZuTun = 5,
        LaeuftBereits = 6
    }

    /// <summary>
    /// Stempeln is 0 and therefore the default; 1 is OhnePositionen, 2–3 name skipped cases and
    /// 4–10 name blocked ones.
    /// </summary>
    public enum E2aBefund
    {
        Stempeln = 0,
        OhnePositionen = 1,
        UebersprungenEntwurf = 2,
        UebersprungenBereitsVollstaendig = 3,
        GesperrtOhneSeedAnker = 4,
        GesperrtOhneBelegnummer = 5,
        GesperrtOhneBelegdatum = 6,
        GesperrtSeedKollision = 7,
        GesperrtKennungBereitsVergeben = 8,
        GesperrtOhneDokumenttyp = 9,
        GesperrtPositionenUnlesbar = 10
    }

    /// <summary>
    /// The names parallel the Run codes 34–37 of E2aUiMeldungCode, again in a different order; for
    /// example, KeineFirma is 4 here and RunNoCompany is 34.
    /// </summary>
    public enum E2aLaufBefund
    {
        Bearbeitet = 0,
        KeineKandidaten = 1,
        SeedMandantenankerGeaendert = 2,
        KeinSeedAnker = 3,
        KeineFirma = 4,
        SicherungNichtBestaetigt = 5
    }

    /// <summary>
    /// Codes run without gaps from 0 to 53 and group by prefix: Schema 0–10, single checks 11–13,
    /// Plan 14–24, backup confirmation 25, Start 26–33 and Run 34–53.
    /// </summary>
    public enum E2aUiMeldungCode
    {
        SchemaCompanyMissing = 0,
        SchemaTableMissing = 1,
        SchemaDocumentColumnMissing = 2,
        SchemaCompanyColumnMissing = 3,
        SchemaPositionColumnMissing = 4,
        SchemaPositionColumnInvalid = 5,
        SchemaRowVersionMissing = 6,
        SchemaRowVersionTypeInvalid = 7,
        SchemaRowVersionTypeUnknown = 8,
        SchemaRowVersionNullable = 9,
        SchemaDetailsUnavailable = 10,
        LastRunError = 11,
        SeedVersionMismatch = 12,
        CompanyLockUnknown = 13,
        /// <summary>
        /// The Plan codes match E2aBefund by name but not by position: PlanDraft is 14 while
        /// UebersprungenEntwurf is 2, and PlanWillWrite comes last at 24 while Stempeln is 0.
        /// </summary>
        PlanDraft = 14,
        PlanPositionsUnreadable = 15,
        PlanNoPositions = 16,
        PlanAlreadyComplete = 17,
        PlanNoSeed = 18,
        PlanNoDocumentType = 19,
        PlanNoDocumentNumber = 20,
        PlanNoDocumentDate = 21,
        PlanSeedCollision = 22,
        PlanIdentifierCollision = 23,
        PlanWillWrite = 24,
        BackupConfirmation = 25,
        StartAllowed = 26,
        StartAdminOnly = 27,
        StartSchemaNotReady = 28,
        StartCompanyLocked = 29,
        StartBackupRequired = 30,
        StartNothingToDo = 31,
        StartAlreadyRunning = 32,
        StartUnknown = 33,
        RunNoCompany = 34,
        RunBackupMissing = 35,
        RunNoSeed = 36,
        RunSeedAnchorMismatch = 37,
        RunSeedVersionMismatch = 38,
        RunStarted = 39,
        RunContinued = 40,
        RunNoCandidates = 41,
        RunLimitReached = 42,
        RunCancelledDuringDocument = 43,
        RunDocumentError = 44,
        RunCompleted = 45,
        RunDocumentLocked = 46,
        RunStorageError = 47,
        RunConcurrencyConflict = 48,
        RunPostflightFailed = 49,
        RunDocumentWritten = 50,
        RunCancellationRequested = 51,
        RunUnhandledError = 52,
        RunSummary = 53
    }

    /// <summary>
    /// NichtGesetzt = 0 keeps an unassigned status apart from Started; ResolvedAsCompleted is a
    /// separate member from Completed, so a completion check must name both if both count.
    /// </summary>
    public enum FinalisierungsVorgangStatus
    {
        NichtGesetzt = 0,
        Started = 1,
        Completed = 2,
        ReconcileRequired = 3,
        ResolvedAsCompleted = 4,
        ResolvedAsNotExecuted = 5
    }

    /// <summary>
    /// Zero is NichtGesetzt, so a result that was never assigned is not taken for Ausfuehren (4).
    /// </summary>
    public enum IdempotenzErgebnisArt
    {
        NichtGesetzt = 0,
        VorhandenesErgebnis = 1,
        Konflikt = 2,
        ReconcileBlockiert = 3,
        Ausfuehren = 4
    }

    public enum KorrekturFeldHerkunft
    {
        NichtGesetzt = 0,
        Spalte = 1,
        JsonNachzuziehen = 2,
        Fehlend = 3
    }

    public enum KorrekturFluss
    {
        NichtGesetzt = 0,
        Korrektur = 1,
        Storno = 2,
        StornoUndNeu = 3
    }

    /// <summary>
    /// There is no unset member: the default 0 is UrspruenglicherEinzelpreis, so an unassigned
    /// field selects that basis.
    /// </summary>
    public enum KorrekturPreisBasis
    {
        UrspruenglicherEinzelpreis = 0,
        FinalerNettoDeltaJeEinheit = 1
    }

    public enum KorrekturSteuerQuelle
    {
        Keine = 0,
        Steuerentscheidung = 1,
        Rechenspur = 2,
        Positionen = 3,
        Belegspalten = 4,
        Manuell = 5,
    }

    public enum KorrekturVorzeichenVerstoss
    {
        NichtGesetzt = 0,
        RichtungFehlt = 1,
        NeutralMitBetrag = 2,
        ErhoehungOhnePositiveSumme = 3,
        MinderungOhneNegativeSumme = 4,
        SteuerNeutralMitBruttoBetrag = 5
    }

    /// <summary>
    /// NichtGesetzt (0) and KeineSperre (1) differ: the default means not set, while KeineSperre
    /// has to be assigned explicitly.
    /// </summary>
    public enum KorrekturartSperrgrund
    {
        NichtGesetzt = 0,
        KeineSperre = 1,
        AusbaustufeAngabenBerichtigen = 2,
        AusbaustufeNachberechnung = 3,
        AusbaustufeStornoUndNeu = 4,
        ZahlungBereitsAngerechnet = 5,
        RechnungBereitsStorniert = 6,
        KorrekturenGebucht = 7
    }

    /// <summary>
    /// Starts at 1 like AdressBerichtigungZiel, so a zero value is not a defined source.
    /// </summary>
    public enum LieferanschriftQuelle
    {
        Beleg = 1,
        Kundenstamm = 2,
        RechnungsanschriftGespiegelt = 3
    }

    /// <summary>
    /// Numbering is implicit: RichtigeMenge is 0 and Rueckgabemenge is 1, so inserting a member
    /// before them shifts their numbers.
    /// </summary>
    public enum MengenEingabeArt
    {
        RichtigeMenge,
        Rueckgabemenge,
    }

    public enum MengenGuardVerstoss
    {
        KeineMengenaenderung = 0,
        RestmengeUeberschritten = 1,
        VorgaengerBlockiert = 2,
        RestwertUeberschritten = 3
    }

    public enum MengenwirksamkeitsKlasse
    {
        Wirksam = 0,
        Unwirksam = 1,
        Blockierend = 2
    }

    public enum PositionsUebernahmeart
    {
        Bearbeiten = 0,
        KorrekturOderStorno = 1,
        UnabhaengigeKopie = 2,
        FachlicheAbleitungMitQuellbezug = 3,
        Unveraendert = 4,
    }

    public enum Positionswirkung
    {
        Mengenbezogen = 0,
        Wertbezogen = 1,
        Neu = 2,
    }

    public enum PreisumrechnungFehler
    {
        KeinFehler = 0,
        BeidePreiseFehlen = 1,
        SteuersatzFehlt = 2
    }

    public enum Preisvereinbarung
    {
        Netto = 0,
        FesterBrutto = 1
    }

    /// <summary>
    /// There is no neutral member; the default 0 is ErsatzlieferungOffen, so an unassigned value
    /// names a real hurdle.
    /// </summary>
    public enum ReklamationAbschlusshuerde
    {
        ErsatzlieferungOffen = 0,
        ErstattungOffen = 1,
        WareErwartet = 2,
        EntscheidungFehlt = 3,
        ReparaturOffen = 4,
        KorrekturNichtFinalisiert = 5
    }

    public enum RestGuardVerstoss
    {
        NichtGesetzt = 0,
        DokumentRestUnterschritten = 1,
        PositionsRestUnterschritten = 2,
        RestmengeNegativ = 3,
        RestmengeUeberschritten = 4,
        VorgaengerVerbrauchUnbekannt = 5,
        KopfrabattKonflikt = 6
    }

    public enum WebsiteInfoKind
    {
        Ankauf = 0,
        Kontakt = 1,
        Kunde = 2,
        Bestellung = 3,
        Bewertung = 4
    }
}
