namespace BribeRio.SharedModels.Tax.Euer
{
    /// <summary>Warum eine Buchung nicht in ein lineares Anlagegut umgewandelt werden konnte.</summary>
    public enum AnlagegutUmwandlungsGrund
    {
        /// <summary>Gültig abgeschlossen.</summary>
        Uebernommen,

        /// <summary>Versehentlich als abnutzbares Anlagegut, gehört in den Sammelposten.</summary>
        GehoertInSammelposten,

        /// <summary>Privatvermögen: kein Vorgang des Anlagenmodells.</summary>
        Privatvermoegen,

        /// <summary>Absetzungsjahr liegt nach dem Veräußerungsjahr.</summary>
        AbsetzungNachAbgangsjahr,

        /// <summary>Anschaffungskosten größer null, aber Bemessungsgrundlage nicht.</summary>
        BemessungsgrundlageFehlt,

        /// <summary>Rest- und Liquidationswert überschreiten die Bemessungsgrundlage.</summary>
        BemessungsgrundlageUnterschritten,

        /// <summary>Nutzungsdauer wurde geschätzt.</summary>
        Nutzungsdauerunbestaetigt,

        /// <summary>Nutzungsdauer fehlt oder ist ungültig.</summary>
        NutzungsdauerFehlt,

        /// <summary>Anfangsjahr der AfA fehlt.</summary>
        AnfangsjahrFehlt,

        /// <summary>Anschaffungsjahr fehlt.</summary>
        AnschaffungsjahrFehlt,

        /// <summary>Absetzung liegt vor der Anschaffung.</summary>
        AbsetzungVorAnschaffung,

        /// <summary>Berichtigungsbetrag ist ungültig.</summary>
        BerichtigungUngueltig,

        /// <summary>Bemessungsgrundlage ist negativ.</summary>
        BemessungsgrundlageNegativ,

        /// <summary>Die amtliche Nutzungsdauer weicht von der erfassten ab.</summary>
        NutzungsdauerPruefen,
    }

    /// <summary>Ergebnis der Umwandlung einer Zeile.</summary>
    public sealed class AnlagegutUmwandlungsErgebnis
    {
        public AfaAnlagegut Gut { get; init; }
        /// <summary>
        /// Uebernommen is the first member, so an uninitialized Grund reads as taken over.
        /// </summary>
        public AnlagegutUmwandlungsGrund Grund { get; init; }
        /// <summary>
        /// This needs both Uebernommen and a Gut. IstMangel, by contrast, counts every other reason
        /// as a defect, including estimated or differing useful lives and any reason added later.
        /// </summary>
        public bool Gelungen => Grund == AnlagegutUmwandlungsGrund.Uebernommen && Gut != null;

        /// <summary>
        /// Ob der Grund ein Mangel ist. Übernahme, Sammelposten und Privatvermögen gelten nicht
        /// als Mangel.
        /// </summary>
        public bool IstMangel => Grund != AnlagegutUmwandlungsGrund.Uebernommen
                                 && Grund != AnlagegutUmwandlungsGrund.GehoertInSammelposten
                                 && Grund != AnlagegutUmwandlungsGrund.Privatvermoegen;

        /// <summary>
        /// False when there is no Gut, so a failed conversion never counts as disposed.
        /// </summary>
        public bool IstAbgegangen => Gut?.AbgangDatum != null;
    }

}
