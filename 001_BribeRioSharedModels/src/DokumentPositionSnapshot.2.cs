/*
 * Freezes each document line, meaning product data, prices, tax, return and link fields, into a
 * flat object for the document's JSON column. ToSnapshots turns the current Produkt list into
 * snapshots: it drops shipping lines and fills in a missing net or gross price. FromSnapshots
 * rebuilds Produkt objects from the stored values alone, with no product master lookup. A few
 * read-only properties derive return quantities, the override state and the position type from the
 * stored fields.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Positionen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Unveränderlicher Snapshot einer Dokument-Position für die Dokument_Positionen-JSON-Spalte.
    /// Wird beim Speichern serialisiert, beim Laden deserialisiert und in Produkt-Objekte umgewandelt.
    /// Produkte bleiben unveränderlich – jedes Dokument hat seinen eigenen Snapshot.
    /// </summary>
    public sealed class DokumentPositionSnapshot
    {
        // ── Produkt-Identität (nur Referenz, Produktdaten kommen aus der Positions-Spalte) ──
        public int    ProduktID         { get; set; }
        /// <summary>
        /// String fields start with a default, so a snapshot whose JSON omits the property keeps
        /// that value. An explicit JSON null still yields null, which is why FromSnapshots checks
        /// again.
        /// </summary>
        public string ArtikelNr         { get; set; } = "";
        public string Bezeichnung       { get; set; } = "";
        public string Einheit           { get; set; } = "Stck.";
        public decimal Anzahl           { get; set; }

        // ── Preise (zum Zeitpunkt der Dokumenterstellung eingefroren) ──
        public decimal EinzelpreisBrutto  { get; set; }
        public decimal EinzelpreisNetto   { get; set; }
        public decimal UmsatzsteuerProzent{ get; set; }
        /// <summary>
        /// Null when the source product had no positive ProduktID. FromSnapshots does not copy this
        /// value back.
        /// </summary>
        public decimal? EinkaufspreisNettoSnapshot { get; set; }
        public string? PositionId { get; set; }
        public string? BezugsPositionId { get; set; }
        public string? QuellPositionId { get; set; }
        public int? LagerortVorgabeId { get; set; }
        public decimal? Mengenverbrauch { get; set; }
        public TaxCategory? TaxCategory { get; set; }
        public string? TaxExemptionReason { get; set; }
        /// <summary>
        /// The document-wide shipping amount passed to ToSnapshots, repeated on every line. It is
        /// not a per-line value.
        /// </summary>
        public decimal VersandkostenBrutto { get; set; }
        /// <summary>
        /// Comes from the product's PositionRabattProzent and goes back to the same property on
        /// load.
        /// </summary>
        public decimal RabattProzent { get; set; }
        public string Zustand           { get; set; } = "";
        public string Hersteller        { get; set; } = "";
        public string HerstellerNummer  { get; set; } = "";
        public string? Seriennummer     { get; set; }
        /// <summary>
        /// Lagerbestand des Produkts zum Zeitpunkt der Dokumenterstellung.
        /// Wird zur Anzeige in vergangenen Dokumenten verwendet;
        /// aktuelle Lagerdaten kommen aus der Lager-Tabelle (aktueller Bestand).
        /// </summary>
        public int? LagerbestandMengeZumZeitpunkt { get; set; }

        /// <summary>
        /// Erstellt ein neues Lagerbestand-Objekt basierend auf dem gespeicherten Snapshot-Wert.
        /// Verwenden, wenn in Snapshots ein Bestand zum Zeitpunkt der Erstellung angezeigt werden soll.
        /// </summary>
        public Lagerbestand NeuerPositionsLagerbestand(int? produktId) => new Lagerbestand
        {
            ProduktId = produktId ?? 0,
            BestandMenge = LagerbestandMengeZumZeitpunkt ?? 0
        };

        // ── Beschreibung der Position (dokument-spezifisch, auch leicht änderbar) ──
        public string Beschreibung      { get; set; } = "";

        // ── Custom-Bezeichnung dieser Position (vom Nutzer individuell vergeben) ──
        public string CustomLabel       { get; set; } = "";

        // ── Auswahl-Details der gewählten Variation (bei Varianten, z.B. "Rot / XL") ──
        public string VariationDetails { get; set; } = "";

        // ── Artikel-Typ und abrechnung_einheit zum Zeitpunkt der Dokumenterstellung ──
        public string ArtikelTyp        { get; set; } = "Produkt";
        /// <summary>
        /// Zero when the product had no hourly rate or standard duration, because ToSnapshots maps
        /// null to 0.
        /// </summary>
        public decimal Stundenpreis    { get; set; }
        public decimal StandardDauer    { get; set; }
        public string AbrechnungsEinheit { get; set; } = "Stunde";

        // ── Position-Art, Zeilentyp ──
        public string PositionArt       { get; set; } = "Standard";
        public string Zeilentyp         { get; set; } = "Normal";

        // ── Dokument-Kontext ──
        public string ExterneNr         { get; set; } = "";
        /// <summary>
        /// OrderNumber and ExterneNr come from the document-level arguments of ToSnapshots, so all
        /// lines of one call share them. FromSnapshots does not restore them.
        /// </summary>
        public string OrderNumber    { get; set; } = "";

        // ── Staffelrabatt ──
        public Guid? RabattStaffelId    { get; set; }

        // ── Weitere Felder ──
        public string? Steuerschluesselname { get; set; }
        /// <summary>
        /// Null means no delivery status was set on the position.
        /// </summary>
        public System.Nullable<bool> IstLieferbar { get; set; }

        // ── Return/Credit Note ──
        public bool IstRueckgabe { get; set; }         // True bei Rückgabe-Positionen (Gutschrift)
        public decimal MengeZurueck { get; set; }      // Bereits zurückgegebene Menge (nur bei Original-Rechnung)

        /// <summary>
        /// Stored as strings taken from the product's string forms of tax category and OSS service
        /// type.
        /// </summary>
        public string? SteuerKategorie { get; set; }
        public string? OssLeistungsart { get; set; }

        // VAT Override Audit-Trail (bleiben nach Laden erhalten)
        public string? SteuerKategorieOriginal { get; set; }
        public string? SteuerKategorieUebersteuertVon { get; set; }
        public DateTime? SteuerKategorieUebersteuertAm { get; set; }
        public string? SteuerKategorieUebersteuerungsGrund { get; set; }

        /// <summary>
        /// True whenever an original category is stored, regardless of whether the other override
        /// audit fields are filled.
        /// </summary>
        [JsonIgnore]
        public bool SteuerKategorieIstUebersteuert =>
            !string.IsNullOrWhiteSpace(SteuerKategorieOriginal);

        /// <summary>
        /// Nonzero only for return lines: Anzahl minus MengeZurueck, floored at 0. Anzahl 5 and
        /// MengeZurueck 2 give 3; MengeZurueck 7 gives 0.
        /// </summary>
        [JsonIgnore]
        public decimal RueckgabeOffenMenge => IstRueckgabe ? Math.Max(0, Anzahl - MengeZurueck) : 0;
        /// <summary>
        /// True only while a return line still has a positive open quantity; always false for
        /// non-return lines.
        /// </summary>
        [JsonIgnore]
        public bool RueckgabeNochOffen => RueckgabeOffenMenge > 0;

        /// <summary>
        /// Temporary field: wie viel aktuell zurückgebucht wird (InMemory, nicht persistiert).
        /// Wird verwendet im Rückgabe-Buchungsdialog.
        /// </summary>
        [JsonIgnore]
        public decimal RueckgabeBuchenMenge { get; set; }

        /// <summary>
        /// Zentrale Klassifizierung dieser Position (snapshot-basiert).
        /// </summary>
        [JsonIgnore]
        public PositionsArt Art => PositionsArtRegel.Bestimme(this);

        // ── Konvertierung Produkt → Snapshot ──────────────────────────────────────

        /// <summary>
        /// Erstellt eine Liste von Snapshots aus der aktuellen PositionsListe.
        /// </summary>
        public static List<DokumentPositionSnapshot> ToSnapshots(
            IEnumerable<Produkt> produkte,
            decimal versandkosten,
            decimal rabattProzent,
            string orderNumber,
            string externeNr)
        {
            // A null input yields an empty list, never null.
            if (produkte == null) return new List<DokumentPositionSnapshot>();

            // Null entries and shipping products are skipped; shipping reaches the snapshot only
            // through the versandkosten argument. TaxCategory and TaxExemptionReason are kept only
            // when InvoiceLineMapper.PasstZumSatz accepts the category for the product's VAT rate.
            // Otherwise both are null, and the exemption reason is dropped together with the
            // category.
            return produkte
                .Where(p => p != null && !p.IstVersand)
                .Select(p => {
                    // Backfill fehlende Preisfelder bei Dienstleistungen mit Stundenpreis (verlässlich vor Export)
                    decimal netto = p.VerkaufspreisNetto;
                    decimal brutto = p.VerkaufspreisBrutto;
                    // For services not billed as Pauschal and with an hourly rate above 0, the
                    // hourly rate replaces both prices; this gross value is not rounded. Rate 80
                    // at 19 % gives net 80 and gross 95.20.
                    if (p.IstDienstleistung && p.AbrechnungsEinheitEnum != Enums.AbrechnungsEinheit.Pauschal &&
                        p.Stundenpreis.HasValue && p.Stundenpreis.Value > 0)
                    {
                        netto = p.Stundenpreis.Value;
                        brutto = p.Stundenpreis.Value + (p.Stundenpreis.Value * p.UmsatzsteuerProzent / 100);
                    }
                    // Runs only when net is missing or not positive while gross is positive; when
                    // both are 0 or below, the prices stay as they are.
                    if (netto <= 0 && brutto > 0)
                    {
                        // Gross 119 at 19 % gives net 119 / 1.19 = 100.00, rounded to 2 places
                        // away from zero. At 0 % net simply equals gross.
                        netto = p.UmsatzsteuerProzent > 0 ? Math.Round(brutto / (1 + p.UmsatzsteuerProzent / 100), 2, MidpointRounding.AwayFromZero) : brutto;
                    }
                    else if (brutto <= 0 && netto > 0)
                    {
                        // Net 10 at 19 % gives gross 11.90. At 0 % gross equals net.
                        brutto = p.UmsatzsteuerProzent > 0 ? Math.Round(netto * (1 + p.UmsatzsteuerProzent / 100), 2, MidpointRounding.AwayFromZero) : netto;
                    }
                    // Null source values become defaults: ProduktID 0, Einheit "Stck.", empty
                    // texts. A blank serial number becomes null, and a storage location id of 0 or
                    // below becomes null. A missing stock value becomes 0 instead of null. Anzahl
                    // takes SelectedAnzahl unchanged, so 0 is stored as 0.
                    return new DokumentPositionSnapshot
                    {
                        ProduktID         = p.ProduktID ?? 0,
                        ArtikelNr         = p.ArtikelNr  ?? string.Empty,
                        Bezeichnung       = p.Bezeichnung ?? string.Empty,
                        Einheit           = p.Einheit    ?? "Stck.",
                        Anzahl            = p.SelectedAnzahl,
                        EinzelpreisBrutto = brutto,
                        EinzelpreisNetto  = netto,
                        UmsatzsteuerProzent = p.UmsatzsteuerProzent,
                        EinkaufspreisNettoSnapshot = p.ProduktID > 0 ? p.EinkaufspreisNetto : null,
                        Zustand           = p.Zustand    ?? string.Empty,
                        Hersteller        = p.Hersteller ?? string.Empty,
                        HerstellerNummer  = p.HerstellerNummer ?? string.Empty,
                        Seriennummer      = string.IsNullOrWhiteSpace(p.Seriennummer) ? null : p.Seriennummer,
                        LagerbestandMengeZumZeitpunkt = p.Lagerbestand?.BestandMenge ?? 0,
                        Beschreibung      = p.Beschreibung ?? string.Empty,
                        CustomLabel       = p.CustomLabel ?? string.Empty,
                        VariationDetails  = p.VariationDetails ?? string.Empty,
                        ArtikelTyp        = p.ArtikelTypString ?? "Produkt",
                        Stundenpreis      = p.Stundenpreis ?? 0,
                        StandardDauer     = p.StandardDauer ?? 0,
                        AbrechnungsEinheit= p.AbrechnungsEinheitString ?? "Stunde",
                        PositionArt       = p.PositionArtString ?? "Standard",
                        Zeilentyp         = p.ZeilentypString ?? "Normal",
                        ExterneNr         = externeNr ?? string.Empty,
                        OrderNumber       = orderNumber ?? string.Empty,
                        RabattProzent     = p.PositionRabattProzent,
                        RabattStaffelId   = p.RabattStaffelId,
                        VersandkostenBrutto = versandkosten,
                        Steuerschluesselname = p.Steuerschluesselname,
                        IstRueckgabe = p.IstRueckgabe,
                        MengeZurueck = p.MengeZurueck,
                        // ── Snapshot-Treue: Identität/Verknüpfung/Steuer überleben Speichern+Laden ──
                        PositionId       = p.DokumentPositionId,
                        BezugsPositionId = p.BezugsDokumentPositionId,
                        QuellPositionId  = string.IsNullOrWhiteSpace(p.QuellPositionId) ? null : p.QuellPositionId,
                        LagerortVorgabeId= p.PositionLagerortVorgabeId is > 0 ? p.PositionLagerortVorgabeId : null,
                        IstLieferbar     = p.PositionIstLieferbar,
                        SteuerKategorie  = p.SteuerKategorieString,
                        OssLeistungsart  = p.OssLeistungsartString,
                        SteuerKategorieOriginal = p.SteuerKategorieOriginalSnapshot,
                        SteuerKategorieUebersteuertVon = p.SteuerKategorieUebersteuertVon,
                        SteuerKategorieUebersteuertAm = p.SteuerKategorieUebersteuertAm,
                        SteuerKategorieUebersteuerungsGrund = p.SteuerKategorieUebersteuerungsGrund,
                        TaxCategory      = p.PositionTaxCategory is { } _tc && InvoiceLineMapper.PasstZumSatz(_tc, p.UmsatzsteuerProzent) ? _tc : null,
                        TaxExemptionReason = p.PositionTaxCategory is { } _tc2 && InvoiceLineMapper.PasstZumSatz(_tc2, p.UmsatzsteuerProzent) ? p.PositionTaxExemptionReason : null
                    };
                })
                .ToList();
        }

        // ── Konvertierung Snapshot → Produkt ──────────────────────────────────────

        /// <summary>
        /// Flache Kopie dieses Snapshots.
        /// </summary>
        public DokumentPositionSnapshot Clone() => (DokumentPositionSnapshot)MemberwiseClone();

        /// <summary>
        /// Wandelt eine Liste von Snapshots wieder in Produkt-Objekte um.
        /// Das aktuelle Produkt mit der ProduktID wird nicht geladen – der Snapshot ist die Quelle.
        /// </summary>
        public static List<Produkt> FromSnapshots(List<DokumentPositionSnapshot> snapshots)
        {
            // A null or empty list yields an empty list.
            if (snapshots == null || snapshots.Count == 0) return new List<Produkt>();

            // Each snapshot becomes a new Produkt with the stored prices used as they are, without
            // backfill. Anzahl 0 or below loads as 1, and a blank Einheit, PositionArt or
            // Zeilentyp falls back to its default. Lagerbestand gets only the frozen stock
            // quantity, with ProduktId left at its default. Shipping, order number, external
            // number and purchase price stay on the snapshot and are not copied back.
            return snapshots.Select(s => new Produkt
            {
                ProduktID         = s.ProduktID,
                ArtikelNr         = s.ArtikelNr ?? string.Empty,
                Bezeichnung       = s.Bezeichnung ?? string.Empty,
                Einheit           = string.IsNullOrWhiteSpace(s.Einheit) ? "Stck." : s.Einheit,
                SelectedAnzahl    = s.Anzahl > 0 ? s.Anzahl : 1,
                VerkaufspreisBrutto = s.EinzelpreisBrutto,
                VerkaufspreisNetto  = s.EinzelpreisNetto,
                UmsatzsteuerProzent  = s.UmsatzsteuerProzent,
                Zustand           = s.Zustand    ?? string.Empty,
                Hersteller        = s.Hersteller ?? string.Empty,
                HerstellerNummer  = s.HerstellerNummer ?? string.Empty,
                Seriennummer      = s.Seriennummer,
                Beschreibung      = s.Beschreibung,
                CustomLabel       = s.CustomLabel,
                VariationDetails  = s.VariationDetails,
                PositionRabattProzent = s.RabattProzent,
                RabattStaffelId   = s.RabattStaffelId,
                ArtikelTypString  = s.ArtikelTyp        ?? "Produkt",
                Stundenpreis      = s.Stundenpreis,
                StandardDauer     = s.StandardDauer,
                AbrechnungsEinheitString = s.AbrechnungsEinheit ?? "Stunde",
                PositionArtString = string.IsNullOrWhiteSpace(s.PositionArt) ? "Standard" : s.PositionArt,
                ZeilentypString   = string.IsNullOrWhiteSpace(s.Zeilentyp) ? "Normal" : s.Zeilentyp,
                Steuerschluesselname = s.Steuerschluesselname,
                IstRueckgabe = s.IstRueckgabe,
                MengeZurueck = s.MengeZurueck,
                // ── Snapshot-Treue: beim Laden kommt die KONKRETE Position zurück (keine Produktstamm-Re-Ableitung) ──
                DokumentPositionId        = s.PositionId,
                BezugsDokumentPositionId  = s.BezugsPositionId,
                QuellPositionId           = s.QuellPositionId,
                PositionLagerortVorgabeId = s.LagerortVorgabeId,
                PositionIstLieferbar      = s.IstLieferbar,
                SteuerKategorieString     = s.SteuerKategorie,
                OssLeistungsartString     = s.OssLeistungsart,
                SteuerKategorieOriginalSnapshot = s.SteuerKategorieOriginal,
                SteuerKategorieUebersteuertVon = s.SteuerKategorieUebersteuertVon,
                SteuerKategorieUebersteuertAm = s.SteuerKategorieUebersteuertAm,
                SteuerKategorieUebersteuerungsGrund = s.SteuerKategorieUebersteuerungsGrund,
                PositionTaxCategory       = s.TaxCategory,   // null ⇒ Legacy, normale Kaskade
                PositionTaxExemptionReason= s.TaxExemptionReason,
                Lagerbestand              = new Lagerbestand { BestandMenge = s.LagerbestandMengeZumZeitpunkt ?? 0 },
            }).ToList();
        }
    }
}
