using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Ebay;

/// <summary>Ein Grund, warum ein Angebot positiv oder negativ gewertet wurde.</summary>
public sealed class EbayDealGrund
{
    /// <summary>Spricht für das Angebot, sonst dagegen.</summary>
    public bool IstPositiv { get; init; }
    public string Text { get; init; } = "";
    public override string ToString() => (IstPositiv ? "+ " : "− ") + Text;
}

/// <summary>
/// Die Einstufung eines Angebots mit den Gründen, die dafür und dagegen sprechen.
/// </summary>
public sealed class EbayDealUrteil
{
    /// <summary>Sehr interessant: wenigstens 85 Punkte, und die Datenlage trägt eine Empfehlung.</summary>
    public const int SehrInteressantAb = 85;

    /// <summary>Interessant: von 70 bis unter 85 Punkten — eine sichere Datenlage vorausgesetzt.</summary>
    public const int InteressantAb = 70;

    /// <summary>Beobachten: von 55 bis unter 70 Punkten.</summary>
    public const int BeobachtenAb = 55;

    /// <summary>Unattraktiv: höchstens 35 Punkte.</summary>
    public const int UnattraktivBis = 35;

    /// <summary>Unter diesem Vertrauen trägt kein Text eine Empfehlung, selbst ein hoher Score nicht.</summary>
    public const int ConfidenceGrenze = 50;

    /// <summary>Die Stufe des Angebots.</summary>
    public EbayDealEinstufung Einstufung { get; init; }

    /// <summary>Der Empfehlungstext zur Stufe.</summary>
    public string Text { get; init; } = "";

    /// <summary>Alle Gründe, die für und gegen dieses Angebot sprechen.</summary>
    public IReadOnlyList<EbayDealGrund> Gruende { get; init; } = Array.Empty<EbayDealGrund>();

    public IEnumerable<EbayDealGrund> Positiv => Gruende.Where(g => g.IstPositiv);
    public IEnumerable<EbayDealGrund> Negativ => Gruende.Where(g => !g.IstPositiv);

    /// <summary>
    /// Die Kennzahlen, aus denen das Urteil gebildet wird.
    /// </summary>
    public sealed class Eingabe
    {
        public int DealScore { get; init; }
        public int Confidence { get; init; }
        public decimal? PreisvorteilProzent { get; init; }
        public int VergleichsAnzahl { get; init; }
        public int MatchSicherheit { get; init; }
        public EbayIdentitaetsQuelle IdentitaetsQuelle { get; init; }
        public string Zustandsklasse { get; init; } = "";

        /// <summary>nicht ausgewiesene Versandkosten sind keine kostenlosen Versandkosten</summary>
        public bool VersandkostenBekannt { get; init; }
        public double? FeedbackProzent { get; init; }
        public int? FeedbackAnzahl { get; init; }
        public EbayAktivitaetsStufe Marktaktivitaet { get; init; }
        public double BeobachtungsfensterTage { get; init; }

        /// <summary>Marktplatzgebühren nur geschätzt</summary>
        public bool GebuehrenGeschaetzt { get; init; }
    }

    public static EbayDealUrteil Bilde(Eingabe e)
    {
        List<EbayDealGrund> gruende = new();
        void Plus(string t) => gruende.Add(new EbayDealGrund { IstPositiv = true, Text = t });
        void Minus(string t) => gruende.Add(new EbayDealGrund { IstPositiv = false, Text = t });

        // Die Gründe erklären nur; die Stufe hängt allein an Score und Vertrauen.
        if (e.PreisvorteilProzent is decimal v)
        {
            // Both positive branches produce the same text. A value of exactly 0 counts as a
            // negative reason.
            if (v >= 20m) Plus($"{v:N0} % unter Marktmedian");
            else if (v > 0m) Plus($"{v:N0} % unter Marktmedian");
            else Minus($"{Math.Abs(v):N0} % über Marktmedian");
        }
        else
        {
            Minus("kein belastbarer Marktwert vorhanden");
        }

        // A strong identity source takes priority over the match score. Below 71 the match falls
        // back to the title-only reason.
        if (EbayIdentitaet.IstStark(e.IdentitaetsQuelle))
            Plus($"Produktidentität bestätigt ({Quellentext(e.IdentitaetsQuelle)})");
        else if (e.MatchSicherheit >= 92)
            Plus("Artikelnummer eindeutig erkannt");
        else if (e.MatchSicherheit >= 71)
            Minus("Zuordnung nur wahrscheinlich, nicht sicher");
        else Minus("Produkt nur über den Titel zugeordnet");

        // 3 to 9 comparable offers already count in favour. 1 or 2 count against, and 0 has its
        // own reason.
        if (e.VergleichsAnzahl >= 10) Plus($"{e.VergleichsAnzahl} vergleichbare Angebote");
        else if (e.VergleichsAnzahl >= 3) Plus($"{e.VergleichsAnzahl} vergleichbare Angebote");
        else if (e.VergleichsAnzahl > 0) Minus($"nur {e.VergleichsAnzahl} Vergleichsangebote");
        else Minus("keine Vergleichsangebote");

        // Both feedback values must be present. A seller with 20 or more ratings and 97 % or
        // better who is not highly established adds no reason either way.
        if (e.FeedbackAnzahl is int fa && e.FeedbackProzent is double fp)
        {
            if (fa >= 500 && fp >= 99.0) Plus($"Verkäufer sehr etabliert ({fa:N0} Bewertungen, {fp:N1} %)");
            else if (fa < 20) Minus($"Verkäufer kaum bewertet ({fa} Bewertungen)");
            else if (fp < 97.0) Minus($"Verkäuferbewertung nur {fp:N1} %");
        }
        else Minus("keine Verkäuferbewertung vorhanden");

        // Condition codes other than these four add no reason.
        if (e.Zustandsklasse == "7000") Minus("als defekt/Bastlerware ausgewiesen");
        else if (e.Zustandsklasse == "1000") Plus("Neuware");
        else if (e.Zustandsklasse == "2000") Plus("aufgearbeitet");
        else if (string.IsNullOrEmpty(e.Zustandsklasse)) Minus("Zustand unbekannt");

        if (!e.VersandkostenBekannt) Minus("Versandkosten unbekannt");
        if (e.GebuehrenGeschaetzt) Minus("Marktplatzgebühren nur geschätzt");

        // Activity levels not listed here add no reason.
        switch (e.Marktaktivitaet)
        {
            case EbayAktivitaetsStufe.Hoch: Plus("hohe beobachtete Marktaktivität"); break;
            case EbayAktivitaetsStufe.Niedrig: Minus("geringe beobachtete Marktaktivität"); break;
            case EbayAktivitaetsStufe.Unbekannt: Minus($"bisher nur {e.BeobachtungsfensterTage:N0} Tage Markthistorie"); break;
        }

        (EbayDealEinstufung stufe, string text) = Stufe(e);
        // The reasons never influence the level. It comes from Stufe alone.
        return new EbayDealUrteil { Einstufung = stufe, Text = text, Gruende = gruende };
    }

    /// <summary>
    /// Stufe aus Score und Vertrauen; ein hoher Score bei unsicherer Datenlage wird als unsicher eingestuft.
    /// </summary>
    static (EbayDealEinstufung Stufe, string Text) Stufe(EbayDealUrteil.Eingabe e)
    {
        // Unsicheres Angebot wird Unsicher genannt, nicht aufgewertet.
        if (e.DealScore >= InteressantAb && e.Confidence < ConfidenceGrenze)
            return (EbayDealEinstufung.Unsicher, $"Interessant, aber unsichere Datenlage ({e.Confidence} % Sicherheit)");
        // This is reached only when the score is at least 70 and confidence is at least 50.
        // Example: score 90 with confidence 40 is Unsicher, but with confidence 60 it is
        // SehrInteressant.
        if (e.DealScore >= SehrInteressantAb) return (EbayDealEinstufung.SehrInteressant, "Sehr interessant");
        if (e.DealScore >= InteressantAb) return (EbayDealEinstufung.Interessant, "Interessant");
        if (e.DealScore >= BeobachtenAb) return (EbayDealEinstufung.Beobachten, "Beobachten");
        // Example: 36 points gives Neutral, while 35 points gives Unattraktiv.
        if (e.DealScore > UnattraktivBis) return (EbayDealEinstufung.Neutral, "Neutral");
        return (EbayDealEinstufung.Unattraktiv, "Unattraktiv");
    }

    /// <summary>
    /// Any other source falls back to the enum name.
    /// </summary>
    static string Quellentext(EbayIdentitaetsQuelle q) => q switch
    {
        EbayIdentitaetsQuelle.Epid => "eBay-Katalog",
        EbayIdentitaetsQuelle.Gtin => "GTIN",
        EbayIdentitaetsQuelle.MarkeMpn => "Marke + Herstellernummer",
        _ => q.ToString()
    };
}
