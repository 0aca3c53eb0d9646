namespace BribeRio.SharedModels.Calculation
{
    /// <summary>Eine Rechenzeile für <see cref="BelegZeilenRechner"/>: Menge, Preise, Rabatt und Steuer.</summary>
    public sealed class InvoiceCalculationLine
    {
        public string Id { get; init; }
        public string Beschreibung { get; init; }
        public decimal Menge { get; init; }
        public decimal EinzelpreisNetto { get; init; }
        public decimal EinzelpreisBrutto { get; init; }
        public decimal RabattProzent { get; init; }
        public decimal UmsatzsteuerProzent { get; init; }
        public TaxCategory Category { get; init; }
        public string TaxExemptionReason { get; init; }
        /// <summary>Woher die Zeile stammt, etwa "Produkt" oder "Steuerkorrektur".</summary>
        public string Quelle { get; init; }
    }

    /// <summary>Der Steuerkontext eines Belegs: ein vorgegebener Satz samt Kategorie und Befreiungsgrund.</summary>
    public sealed class InvoiceTaxContext
    {
        public bool Enabled { get; init; }
        public decimal? Steuersatz { get; init; }
        public TaxCategory? Kategorie { get; init; }
        public string Befreiungsgrund { get; init; }
    }

    public static class InvoiceTaxResolver
    {
        /// <summary>
        /// Wendet den Steuerkontext auf die Zeilen an: bei aktivem Kontext mit Satz wird jede
        /// Zeile durch eine neue mit diesem Satz, der Kategorie und dem Befreiungsgrund ersetzt;
        /// sonst bleiben die Zeilen, wie sie sind.
        /// </summary>
        public static List<InvoiceCalculationLine> Apply(List<InvoiceCalculationLine> zeilen, InvoiceTaxContext kontext)
        {
            if (zeilen == null) return new List<InvoiceCalculationLine>();
            if (kontext == null || !kontext.Enabled || kontext.Steuersatz is not { } satz) return zeilen;
            return zeilen.Select(z => z == null ? null : new InvoiceCalculationLine
            {
                Id = z.Id,
                Beschreibung = z.Beschreibung,
                Menge = z.Menge,
                EinzelpreisNetto = z.EinzelpreisNetto,
                EinzelpreisBrutto = z.EinzelpreisBrutto,
                RabattProzent = z.RabattProzent,
                UmsatzsteuerProzent = satz,
                Category = kontext.Kategorie ?? InvoiceLineMapper.ResolveCategoryFromRate(satz),
                TaxExemptionReason = kontext.Befreiungsgrund,
                Quelle = z.Quelle,
            }).ToList();
        }
    }

    public static class TaxCategoryHelper
    {
        /// <summary>Ohne Umsatzsteuer: Satz 0 oder eine Kategorie ohne Steuerausweis.</summary>
        public static bool IsVatFree(TaxCategory kategorie, decimal satz) =>
            satz == 0m || !(kategorie is TaxCategory.Normal or TaxCategory.Reduced or TaxCategory.OssDestination);
    }

    /// <summary>Baut Rechenzeilen aus Positionen und ordnet Steuersätzen ihre Kategorie zu.</summary>
    public static class InvoiceLineMapper
    {
        /// <summary>0 % ergibt ZeroRated, unter 16 % Reduced, sonst Normal.</summary>
        public static TaxCategory ResolveCategoryFromRate(decimal satz) =>
            satz == 0m ? TaxCategory.ZeroRated : satz < 16m ? TaxCategory.Reduced : TaxCategory.Normal;

        /// <summary>Die Kategorien, die allein aus dem Satz folgen.</summary>
        public static bool IstSatzkategorie(TaxCategory kategorie) =>
            kategorie is TaxCategory.Normal or TaxCategory.Reduced or TaxCategory.ZeroRated;

        /// <summary>
        /// Ob die Kategorie zum Satz passt: Satzkategorien zu ihrem Satz, OSS zu jedem Satz über 0,
        /// alle übrigen (steuerfrei, Reverse Charge, Export …) nur zu 0 %.
        /// </summary>
        public static bool PasstZumSatz(TaxCategory kategorie, decimal satz) =>
            IstSatzkategorie(kategorie) ? ResolveCategoryFromRate(satz) == kategorie
            : kategorie == TaxCategory.OssDestination ? satz > 0m
            : satz == 0m;

        public static InvoiceCalculationLine FromSnapshot(DokumentPositionSnapshot p, string quelle) => new()
        {
            Id = p.PositionId,
            Beschreibung = p.Bezeichnung,
            Menge = p.Anzahl,
            EinzelpreisNetto = p.EinzelpreisNetto,
            EinzelpreisBrutto = p.EinzelpreisBrutto,
            RabattProzent = p.RabattProzent,
            UmsatzsteuerProzent = p.UmsatzsteuerProzent,
            Category = p.TaxCategory ?? ResolveCategoryFromRate(p.UmsatzsteuerProzent),
            TaxExemptionReason = p.TaxExemptionReason,
            Quelle = quelle ?? "Snapshot",
        };

        /// <param name="rechnungskorrektur">Ob die Zeile zu einer Rechnungskorrektur gehört; die Zeile wird davon nicht verändert.</param>
        public static InvoiceCalculationLine FromProdukt(Produkt p, string quelle, bool rechnungskorrektur)
        {
            bool eigeneKategorie = p.PositionTaxCategory is { } k && PasstZumSatz(k, p.UmsatzsteuerProzent);
            return new InvoiceCalculationLine
            {
                Id = p.DokumentPositionId,
                Beschreibung = p.Bezeichnung,
                Menge = p.SelectedAnzahl,
                EinzelpreisNetto = p.VerkaufspreisNetto,
                EinzelpreisBrutto = p.VerkaufspreisBrutto,
                RabattProzent = p.PositionRabattProzent,
                UmsatzsteuerProzent = p.UmsatzsteuerProzent,
                Category = eigeneKategorie ? p.PositionTaxCategory.Value : ResolveCategoryFromRate(p.UmsatzsteuerProzent),
                TaxExemptionReason = eigeneKategorie ? p.PositionTaxExemptionReason : null,
                Quelle = quelle,
            };
        }
    }

    /// <summary>Die zueinander passenden Netto- und Bruttopreise bei einem Steuersatz, auf Preisgenauigkeit gerundet.</summary>
    public static class PositionPreisKonsistenz
    {
        public static decimal ErwartetesBrutto(decimal netto, decimal ustProzent) =>
            Preisgenauigkeit.RundePreis(netto * (1m + ustProzent / 100m));

        public static decimal ErwartetesNetto(decimal brutto, decimal ustProzent) =>
            Preisgenauigkeit.RundePreis(brutto / (1m + ustProzent / 100m));
    }
}
