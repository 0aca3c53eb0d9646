using System.Collections.Generic;

namespace BribeRio.SharedModels.Calculation
{
    /// <summary>
    /// Ankerzustand eines Belegs: ob die Preise netto erfasst sind, ob der Beleg eine
    /// Rechnungskorrektur ist, und optional ein aus dem Steuerkontext aufgelöster
    /// Steuersatz samt Kategorie und Befreiungsgrund.
    /// </summary>
    public sealed record BelegZeilenAnker(
        bool NettoPreise,
        bool Rechnungskorrektur,
        decimal? Steuersatz = null,
        TaxCategory? Kategorie = null,
        string Befreiungsgrund = null)
    {
        /// <summary>
        /// Ermittelt den Ankerzustand aus dem Steuerkontext des Belegs. Ohne aktiven
        /// Steuerkontext bleiben Steuersatz, Kategorie und Befreiungsgrund leer. Sonst wird
        /// eine Probezeile durch den Steuerauflöser geführt; liefert er genau eine neue
        /// Zeile, werden deren Satz, Kategorie und Befreiungsgrund übernommen.
        /// </summary>
        /// <param name="nettoPreise">Ob die Preise netto erfasst sind.</param>
        /// <param name="rechnungskorrektur">Ob der Beleg eine Rechnungskorrektur ist.</param>
        /// <param name="steuerkontext">Der Steuerkontext des Belegs.</param>
        public static BelegZeilenAnker Aus(bool nettoPreise, bool rechnungskorrektur, InvoiceTaxContext steuerkontext)
        {
            if (steuerkontext == null || !steuerkontext.Enabled)
            {
                return new BelegZeilenAnker(nettoPreise, rechnungskorrektur);
            }

            // Quantity 1 and category Normal give the resolver a plain line to work on. Only
            // whether it hands back a different object decides the outcome.
            var muster = new InvoiceCalculationLine { Menge = 1m, UmsatzsteuerProzent = -1m, Category = TaxCategory.Normal, Quelle = "Probe" };
            var aufgeloest = InvoiceTaxResolver.Apply(new List<InvoiceCalculationLine> { muster }, steuerkontext);
            // A null result, or any count other than one, falls back to the probe, so the anchor
            // then carries no rate.
            var ergebnis = aufgeloest != null && aufgeloest.Count == 1 ? aufgeloest[0] : muster;

            // Nur eine vom Auflöser ersetzte Zeile trägt einen aufgelösten Steuersatz.
            if (!ReferenceEquals(ergebnis, muster))
            {
                return new BelegZeilenAnker(nettoPreise, rechnungskorrektur,
                    ergebnis.UmsatzsteuerProzent, ergebnis.Category, ergebnis.TaxExemptionReason);
            }

            // Reached when the probe itself came back; any changes made to it in place are not
            // taken over.
            return new BelegZeilenAnker(nettoPreise, rechnungskorrektur);
        }

        /// <summary>
        /// Setzt <see cref="Produkt.BelegZeilenAnker"/> neu, wo er fehlt oder in der
        /// Netto- bzw. Korrekturangabe vom aktuellen Zustand abweicht.
        /// </summary>
        public static void Sichere(IEnumerable<Produkt> produkte, bool nettoPreise, bool rechnungskorrektur)
        {
            // A null collection changes nothing; null entries are skipped below.
            if (produkte == null)
            {
                return;
            }

            foreach (var p in produkte)
            {
                if (p == null)
                {
                    continue;
                }

                var vorgemerkt = p.BelegZeilenAnker;
                // An anchor whose flags still match is kept, along with any resolved rate,
                // category and exemption reason.
                if (vorgemerkt == null || vorgemerkt.NettoPreise != nettoPreise
                    || vorgemerkt.Rechnungskorrektur != rechnungskorrektur)
                {
                    // The replacement carries no rate, so products reset here fall back to the
                    // line's own rate in Zeile.
                    p.BelegZeilenAnker = new BelegZeilenAnker(nettoPreise, rechnungskorrektur);
                }
            }
        }

        /// <summary>
        /// Die Rechenzeile zum <see cref="Produkt"/>. Ist ein Steuersatz verankert, ersetzt
        /// er den Satz der Zeile; die Kategorie kommt aus dem Anker oder wird aus dem Satz
        /// abgeleitet, der Befreiungsgrund aus dem Anker.
        /// </summary>
        public InvoiceCalculationLine Zeile(Produkt p)
        {
            var aw = InvoiceLineMapper.FromProdukt(p, "Produkt", Rechnungskorrektur);
            if (!Steuersatz.HasValue)
            {
                return aw;
            }

            // An anchored category wins over one derived from the rate, even where the two
            // disagree.
            return new InvoiceCalculationLine
            {
                Id = aw.Id,
                Beschreibung = aw.Beschreibung,
                Menge = aw.Menge,
                EinzelpreisNetto = aw.EinzelpreisNetto,
                EinzelpreisBrutto = aw.EinzelpreisBrutto,
                RabattProzent = aw.RabattProzent,
                UmsatzsteuerProzent = Steuersatz.Value,
                Category = Kategorie ?? InvoiceLineMapper.ResolveCategoryFromRate(Steuersatz.Value),
                TaxExemptionReason = Befreiungsgrund,
                Quelle = aw.Quelle
            };
        }
    }
}
