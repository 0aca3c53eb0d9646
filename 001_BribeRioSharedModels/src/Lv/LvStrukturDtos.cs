namespace BribeRio.SharedModels.Lv
{
    /// <summary>
    /// Typ eines LV-Elements. Bestimmt die Schachtelung und ob Menge/Einheit/Preis zulässig sind.
    /// </summary>
    public enum LvElementTyp
    {
        /// <summary>Großabschnitt oberhalb der Kapitel.</summary>
        Bereich,

        /// <summary>Abschnitt innerhalb der Leistungsbeschreibung oder eines Bereichs.</summary>
        Kapitel,

        /// <summary>Titel innerhalb eines Kapitels.</summary>
        Titel,

        /// <summary>Eine Position. Trägt Menge, Einheit und Preis.</summary>
        Position,

        /// <summary>Unterposition innerhalb einer Position.</summary>
        Unterposition,

        /// <summary>Textposition ohne eigene Mengen- oder Preisebene.</summary>
        Textposition,

        /// <summary>Reiner Hinweistext ohne Zählung.</summary>
        Hinweis
    }

    /// <summary>
    /// Positionsstatus in der LV-Bearbeitung.
    /// </summary>
    public enum LvPosStatus
    {
        /// <summary>
        /// Numbered implicitly from 0, so Normal is the default and Entfaellt is 4. A member
        /// inserted anywhere except at the end changes the value of every member after it.
        /// </summary>
        Normal,
        Alternative,
        Bedarfspos,
        Eventuell,
        Entfaellt
    }
}
