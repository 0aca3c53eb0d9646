using Newtonsoft.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Positionen;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Snapshot einer Produktposition zum Zeitpunkt der Dokumentenerstellung
    /// </summary>
    public sealed class DokumentPositionSnapshot
    {
        // === Produktdaten ===
        public int ProduktID { get; set; }
        public string ArtikelNr { get; set; } = "";
        public string Bezeichnung { get; set; } = "";
        /// <summary>
        /// Both converters fall back to "Stck." when the unit is missing.
        /// </summary>
        public string Einheit { get; set; } = "Stck.";
        public decimal Anzahl { get; set; }

        // === Preise zum Zeitpunkt der Erstellung ===
        public decimal EinzelpreisBrutto { get; set; }
        public decimal EinzelpreisNetto { get; set; }
        public decimal UmsatzsteuerProzent { get; set; }
        /// <summary>
        /// Null for positions without a product; ToSnapshots sets it only when ProduktID is above
        /// zero. FromSnapshots does not restore it.
        /// </summary>
        public decimal? EinkaufspreisNettoSnapshot { get; set; }

        // === Zusätzliche Felder ===
        public string OrderNumber { get; set; } = "";
        public string ExterneNr { get; set; } = "";
        public string Zustand { get; set; } = "";
        public string Hersteller { get; set; } = "";
        public string HerstellerNummer { get; set; } = "";
        public string? Seriennummer { get; set; }
        /// <summary>
        /// DokumentPositionId – GUID als String, eindeutig pro Dokument
        /// </summary>
        public string? PositionId { get; set; }
        public string? BezugsPositionId { get; set; }  // ⭐ PositionId in der Quell-Beleg-Version

        /// <summary>
        /// GUID der stornierten Originalposition (bei Positionsklasse Storno)
        /// </summary>
        public string? QuellPositionId { get; set; }

        // ⭐ NEU: Per-Position-Felder
        public int? LagerortVorgabeId { get; set; }
        public decimal? Mengenverbrauch { get; set; }
        public TaxCategory? TaxCategory { get; set; }
        public string? TaxExemptionReason { get; set; }
        public decimal VersandkostenBrutto { get; set; }
        public decimal RabattProzent { get; set; }
        /// <summary>
        /// ToSnapshots always fills this, with 0 when the product has no stock record.
        /// </summary>
        public int? LagerbestandMengeZumZeitpunkt { get; set; }
      
        /// <summary>
        /// Erstellt einen neuen Lagerbestand für das Dokument auf der Position
        /// </summary>
        /// <returns></returns>
        public Lagerbestand NeuerPositionsLagerbestand(int? produktId)
        {
            // Uses the id passed in, not this snapshot's ProduktID. A null id becomes 0 and a
            // missing stock quantity becomes 0.
            return new Lagerbestand
            {
                ProduktId = produktId ?? 0,
                BestandMenge = LagerbestandMengeZumZeitpunkt ?? 0,
            };
        }

        // === Beschreibung ===
        public string Beschreibung { get; set; }
        /// <summary>
        /// ToSnapshots sets true only for positions without a product id and null otherwise.
        /// FromSnapshots reads null as false.
        /// </summary>
        public bool? BeschreibungImBeleg { get; set; }

        // === Produkttypen ===
        public string? CustomLabel { get; set; }
        public string VariationDetails { get; set; } = "";
        public string ArtikelTyp { get; set; } = "Produkt";

        /// <summary>
        /// Both are 0 when the product had no value.
        /// </summary>
        public decimal Stundenpreis { get; set; }
        public decimal StandardDauer { get; set; }
        public string AbrechnungsEinheit { get; set; } = "Stunde";

        /// <summary>
        /// FromSnapshots also replaces blank or whitespace values with these defaults.
        /// </summary>
        public string PositionArt { get; set; } = "Standard";
        public string Zeilentyp { get; set; } = "Normal";
        /// <summary>
        /// Steuerschlüsselname zum Zeitpunkt der Erstellung
        /// </summary>
        public string? Steuerschluesselname { get; set; }

        // === Rückgabe (MVP: eine Referenzposition je Beleg, keine DokumentLinks beteiligt) ===
        public bool IstRueckgabe { get; set; }
        /// <summary>
        /// Zuvor zurückgenommene Menge (1 Referenzierung/Belegzeile). In Anzahl enthalten.
        /// </summary>
        public decimal MengeZurueck { get; set; }
        /// <summary>NULL = Lagerlauf folgt Artikel (Bestandsführung); true/false = Override aus Dokumentposition.</summary>
        public bool? IstLieferbar { get; set; }

        /// <summary>Quell-Rabattstaffel der Position (null wenn manuell oder nicht aus Staffel)</summary>
        public Guid? RabattStaffelId { get; set; }

        // === Steuerkategorie-Snapshot ===
        /// <summary>Effektive Steuerkategorie zum Speicherzeitpunkt als String (z.B. "ImInlandSteuerpflichtig25%")</summary>
        public string? SteuerKategorie { get; set; }
        /// <summary>OSS-Leistungsart (nur bei B2C + OSS + OssvAktiv), z.B. "Waren" oder "Dienstleistungen"</summary>
        public string? OssLeistungsart { get; set; }
        /// <summary>Original-Kategorie (vor Übersteuerung). NULL wenn keine Übersteuerung.</summary>
        public string? SteuerKategorieOriginal { get; set; }
        /// <summary>UserId des Mitarbeiters der die Steuerkategorie übersteuert hat</summary>
        public string? SteuerKategorieUebersteuertVon { get; set; }
        /// <summary>Zeitstempel der Übersteuerung</summary>
        public DateTime? SteuerKategorieUebersteuertAm { get; set; }
        /// <summary>Pflichtkommentar des Übersteuerers</summary>
        public string? SteuerKategorieUebersteuerungsGrund { get; set; }
        /// <summary>True wenn die Steuerkategorie manuell übersteuert wurde</summary>
        [JsonIgnore]
        public bool SteuerKategorieIstUebersteuert => !string.IsNullOrWhiteSpace(SteuerKategorieOriginal);

        // === Ableitungen wie am Produkt ===
        /// <summary>
        /// Offene Rückgabemenge (noch nicht an der Originalposition berücksichtigt)
        /// </summary>
        [JsonIgnore]
        public decimal RueckgabeOffenMenge => IstRueckgabe ? System.Math.Max(0m, Anzahl - MengeZurueck) : 0m;

        /// <summary>
        /// Gibt es einen Bedarf für eine Rückgabeposition
        /// </summary>
        [JsonIgnore]
        public bool RueckgabeNochOffen => RueckgabeOffenMenge > 0m;
        
        /// <summary>
        /// Bestimmen der Rückgabemenge (Verändert selbst den Bestand auf Backendseite nicht)
        /// </summary>
        [JsonIgnore]
        public decimal RueckgabeBuchenMenge { get; set; } = 0;

        /// <summary>
        /// Gibt die Art der Position zurück
        /// </summary>
        [JsonIgnore]
        public PositionsArt Art => PositionsArtRegel.Bestimme(this);


        /// <summary>
        /// Konvertiert IEnumerable&lt;Produkt> in Snapshots (ein Snapshot pro Produkt)
        /// </summary>
        public static List<DokumentPositionSnapshot> ToSnapshots(IEnumerable<Produkt> produkte, decimal versandkosten, decimal rabattProzent, string? orderNumber, string? externeNr)
        {
            // Null input yields an empty list instead of an exception.
            if (produkte == null) return new List<DokumentPositionSnapshot>();

            // Null entries and shipping items are dropped. The shipping amount arrives as
            // versandkosten and is copied unchanged onto every snapshot, as are orderNumber and
            // externeNr.
            return produkte.Where(p => p != null && !p.IstVersand).Select(p =>
            {
                // Sanity-Check: Preise ergänzen, falls Brutto- oder Nettopreis fehlt
                // Führe diese VOR der Snapshot-Erstellung aus
                decimal nettoInkl = p.VerkaufspreisNetto;
                decimal bruttoInkl = p.VerkaufspreisBrutto;
                // Applies only to services billed by unit other than Pauschal, with a positive
                // hourly rate and no positive sale price. The hourly rate then becomes the net
                // price.
                if (nettoInkl <= 0 && bruttoInkl <= 0 && p.IstDienstleistung && p.AbrechnungsEinheitEnum != Enums.AbrechnungsEinheit.Pauschal 
                    && p.Stundenpreis is Decimal stp
                    &&stp>0)
                {
                    // Dienstleistung hat noch Preise aus Stundenpreis-Feature - konvertiere diese
                    nettoInkl = p.Stundenpreis ?? 0m;
                    // Not rounded on this path. For example, a rate of 50.00 at 19 % gives brutto
                    // 50.00 + 9.50 = 59.50.
                    bruttoInkl = nettoInkl + nettoInkl * p.UmsatzsteuerProzent / 100m;
                }

                // Falls noch immer keine Preise: Versuche Umrechnung
                if (nettoInkl <= 0 && bruttoInkl > 0)
                {
                    // Bruttopreis existiert, berechne Nettopreis neu mit rundung auf 2 Nachkommastellen
                    nettoInkl = p.UmsatzsteuerProzent > 0
                        ? Preisgenauigkeit.RundePreis(bruttoInkl / (1.0m + p.UmsatzsteuerProzent / 100.0m))
                        : bruttoInkl;
                }
                else if (bruttoInkl <= 0 && nettoInkl > 0)
                {
                    // Nettopreis existiert, berechne Brutto
                    bruttoInkl = p.UmsatzsteuerProzent > 0
                        ? Preisgenauigkeit.RundePreis(nettoInkl * (1.0m + p.UmsatzsteuerProzent / 100.0m))
                        : nettoInkl;
                }

                // Prices arriving here can still both be zero or negative and are stored as they
                // are. Example: brutto 119.00 at 19 % gives netto 100.00, and netto 10.00 gives
                // brutto 11.90. At 0 % the missing price copies the other one. TaxCategory and
                // TaxExemptionReason are kept only when PasstZumSatz accepts the category for the
                // rate, otherwise both are null. LagerortVorgabeId keeps only positive ids, and
                // whitespace Seriennummer or QuellPositionId becomes null.
                return new DokumentPositionSnapshot
                {
                    ProduktID = p.ProduktID ?? 0,

                    ArtikelNr = p.ArtikelNr ?? string.Empty,
                    Bezeichnung = p.Bezeichnung ?? string.Empty,
                    Einheit = p.Einheit ?? "Stck.",
                    Anzahl = p.SelectedAnzahl,

                    EinzelpreisBrutto = bruttoInkl,           // ✅ Bruttopreis INKL. MwSt
					EinzelpreisNetto = nettoInkl,           // ✅ Nettopreis OHNE MwSt
					UmsatzsteuerProzent = p.UmsatzsteuerProzent,
                    EinkaufspreisNettoSnapshot = p.ProduktID > 0 ? p.EinkaufspreisNetto : null,

                    Zustand = p.Zustand ?? string.Empty,
                    Hersteller = p.Hersteller ?? string.Empty,
                    HerstellerNummer = p.HerstellerNummer ?? string.Empty,
                    Seriennummer = string.IsNullOrWhiteSpace(p.Seriennummer) ? null : p.Seriennummer,
                    LagerbestandMengeZumZeitpunkt = (p.Lagerbestand?.BestandMenge ?? 0),

                    Beschreibung = p.Beschreibung ?? string.Empty,
                    BeschreibungImBeleg = (p.BeschreibungImBeleg && (p.ProduktID ?? 0) <= 0 )? true : null,
            
                    CustomLabel = p.CustomLabel ?? string.Empty,
                    VariationDetails = p.VariationDetails ?? string.Empty,
                    ArtikelTyp = p.ArtikelTypString ?? "Produkt",

                    Stundenpreis = p.Stundenpreis ?? 0,
                    StandardDauer = p.StandardDauer ?? 0,

                    AbrechnungsEinheit = p.AbrechnungsEinheitString ?? "Stunde",

                    PositionArt = p.PositionArtString ?? "Standard",
                    Zeilentyp = p.ZeilentypString ?? "Normal",

                    ExterneNr = externeNr ?? string.Empty,
                    OrderNumber = orderNumber ?? string.Empty,

                    RabattProzent = p.PositionRabattProzent,
                    RabattStaffelId = p.RabattStaffelId,
                    VersandkostenBrutto = versandkosten,
                    
                    Steuerschluesselname = p.Steuerschluesselname,

                    IstRueckgabe = p.IstRueckgabe,
                    MengeZurueck = p.MengeZurueck,

                    PositionId = p.DokumentPositionId,
                    BezugsPositionId = p.BezugsDokumentPositionId,
                    QuellPositionId = string.IsNullOrWhiteSpace(p.QuellPositionId) ? null : p.QuellPositionId,

                    // ⭐ NEU: Per-Position-Felder
                    LagerortVorgabeId = p.PositionLagerortVorgabeId is int lagerortVorgabe && lagerortVorgabe > 0 ? lagerortVorgabe : null,
                    IstLieferbar = p.PositionIstLieferbar,

                    // Steuerkategorie (Phase D1+D2)
                    SteuerKategorie = p.SteuerKategorieString,
                    OssLeistungsart = p.OssLeistungsartString,
                    SteuerKategorieOriginal = p.SteuerKategorieOriginalSnapshot,
                    SteuerKategorieUebersteuertVon = p.SteuerKategorieUebersteuertVon,
                    SteuerKategorieUebersteuertAm = p.SteuerKategorieUebersteuertAm,
                    SteuerKategorieUebersteuerungsGrund = p.SteuerKategorieUebersteuerungsGrund,
                    TaxCategory = p.PositionTaxCategory is { } tc && InvoiceLineMapper.PasstZumSatz(tc, p.UmsatzsteuerProzent) ? tc : null,
                    TaxExemptionReason = p.PositionTaxCategory is { } tc2 && InvoiceLineMapper.PasstZumSatz(tc2, p.UmsatzsteuerProzent) ? p.PositionTaxExemptionReason : null,
                };
            }).ToList();
        }

        /// <summary>
        /// Konvertiert Snapshots zurück in eine Liste von Produkten
        /// </summary>
        public static List<Produkt> FromSnapshots(List<DokumentPositionSnapshot> snapshots)
        {
            // Null or empty input yields an empty list.
            if (snapshots == null || snapshots.Count == 0) return new List<Produkt>();

            // Not a full inverse of ToSnapshots. OrderNumber, ExterneNr, VersandkostenBrutto and
            // EinkaufspreisNettoSnapshot are not restored. A quantity of zero or less becomes 1.
            // The rebuilt Lagerbestand carries only the recorded quantity, without a product id.
            return snapshots.Select(s => new Produkt
            {
                ProduktID = s.ProduktID,
                ArtikelNr = s.ArtikelNr ?? "",
                Bezeichnung = s.Bezeichnung ?? "",
                Einheit = string.IsNullOrWhiteSpace(s.Einheit) ? "Stck." : s.Einheit,
                SelectedAnzahl = s.Anzahl <= 0 ? 1 : s.Anzahl,

                VerkaufspreisBrutto = s.EinzelpreisBrutto,
                VerkaufspreisNetto = s.EinzelpreisNetto,
                UmsatzsteuerProzent = s.UmsatzsteuerProzent,

                Zustand = s.Zustand ?? "",
                Hersteller = s.Hersteller ?? "",
                HerstellerNummer = s.HerstellerNummer ?? "",
                Seriennummer = s.Seriennummer,

                Beschreibung = s.Beschreibung,
                BeschreibungImBeleg = s.BeschreibungImBeleg??false,

                CustomLabel = s.CustomLabel,
                VariationDetails = s.VariationDetails,

                PositionRabattProzent = s.RabattProzent,
                RabattStaffelId = s.RabattStaffelId,

                ArtikelTypString = s.ArtikelTyp ?? "Produkt",
                Stundenpreis = s.Stundenpreis,
                StandardDauer = s.StandardDauer,
                AbrechnungsEinheitString = s.AbrechnungsEinheit ?? "Stunde",

                PositionArtString = string.IsNullOrWhiteSpace(s.PositionArt) ? "Standard" : s.PositionArt,
                ZeilentypString = string.IsNullOrWhiteSpace(s.Zeilentyp) ? "Normal" : s.Zeilentyp,

                Steuerschluesselname = s.Steuerschluesselname,
                IstRueckgabe = s.IstRueckgabe,
                MengeZurueck = s.MengeZurueck,

                DokumentPositionId = s.PositionId,
                BezugsDokumentPositionId = s.BezugsPositionId,
                QuellPositionId = s.QuellPositionId,

                // ⭐ NEU: Per-Position-Felder
                PositionLagerortVorgabeId = s.LagerortVorgabeId,
                PositionIstLieferbar = s.IstLieferbar,

                // Steuerkategorie (Phase D1+D2)
                SteuerKategorieString = s.SteuerKategorie,
                OssLeistungsartString = s.OssLeistungsart,
                SteuerKategorieOriginalSnapshot = s.SteuerKategorieOriginal,
                SteuerKategorieUebersteuertVon = s.SteuerKategorieUebersteuertVon,
                SteuerKategorieUebersteuertAm = s.SteuerKategorieUebersteuertAm,
                SteuerKategorieUebersteuerungsGrund = s.SteuerKategorieUebersteuerungsGrund,
                PositionTaxCategory = s.TaxCategory,
                PositionTaxExemptionReason = s.TaxExemptionReason,

                Lagerbestand = new Lagerbestand
                {
                    BestandMenge = s.LagerbestandMengeZumZeitpunkt??0,
                }
            }).ToList();

           
        }

        /// <summary>
        /// Erstellt eine flache Kopie der Snapshot-Instanz.
        /// Nutzt die flache Standard-Kopie (MemberwiseClone), da alle Eigenschaften einfache Typen sind.
        /// </summary>
        /// <returns>Neue Instanz mit identischen Werten</returns>
        public DokumentPositionSnapshot Clone()
        {
            // Strings are immutable, so changing a property on the copy never affects the
            // original.
            return (DokumentPositionSnapshot)this.MemberwiseClone();
        }
    }
}
