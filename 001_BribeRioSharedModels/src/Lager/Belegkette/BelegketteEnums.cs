namespace BribeRio.SharedModels.Lager.Belegkette
{
    /// <summary>
    /// Lagerart eines Belegs bzw. einer Position: Gebucht (Waren), Nicht gebucht (Unwägbarkeiten) oder Unklar.
    /// </summary>
    public enum BelegketteLagerart
    {
        /// <summary>
        /// NichtGesetzt is 0 and the default in all four enums of this file, so an unset value is
        /// never read as a real decision.
        /// </summary>
        NichtGesetzt,
        Gebucht,
        NichtGebucht,
        Unklar
    }

    /// <summary>
    /// Grund einer Lagerart (vgl. PO023_RE_POST_SOVIEL_LIK).
    /// </summary>
    public enum BelegketteLagerGrund
    {
        /// <summary>
        /// Values are implicit. New reasons go only after JournalNichtLesbar.
        /// </summary>
        NichtGesetzt,
        AltbelegVorJournal,
        DatumFehlt,
        ImportOderVorfuehrung,
        Webshop,
        Ebay,
        LieferscheinBezug,
        VersandBezug,
        MengeWeichtAb,
        BereitsZurueckgebucht,
        MehrZurueckAlsAbgegangen,
        ArtikelNichtImBeleg,
        RueckgabeDokumentiert,
        GutschriftVorhanden,
        JournalOhneBestand,
        ManuelleBuchungMitBelegbezug,
        KetteUnvollstaendig,
        JournalNichtLesbar,
        Abgezogen,
        MehrGebuchtAlsGeliefert,
    }

    /// <summary>
    /// Hinweiscode einer Position zum vollständigen, nachvollziehbaren Lagerbild.
    /// Abbildung des bisher nur je Position geführten PO023_RE_POST_SOVIEL_HINWEISlager.
    /// </summary>
    public enum BelegketteLagerHinweis
    {
        /// <summary>
        /// NichtGesetzt is 0 and the default. Add new hints only at the end.
        /// </summary>
        NichtGesetzt,
        AbgangAusVorgaenger,
        AltmusterRueckbuchungUndNeuabgang,
        NummerWiederverwendet,
        LieferscheinBezug,
        VersandBezug,
        KeineLagerpositionen,
        OhneKettenbuchung
    }

    /// <summary>
    /// Entscheidung im Gutschriftfall bei bereits abgegangener Ware.
    /// </summary>
    public enum BelegketteLagerEntscheidung
    {
        /// <summary>
        /// NichtGesetzt is 0 and the default. KlaerungOffen is 5.
        /// </summary>
        NichtGesetzt,
        Ruecknahme,
        UebergabeAnErsatzrechnung,
        ErsatzrechnungUebernimmt,
        KeineBuchung,
        KlaerungOffen
    }
}
