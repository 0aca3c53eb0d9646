using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Suche
{
    /// <summary>
    /// Was aus einem Beleg in die Suche geht: der Beleg selbst, sein Kunde, die Texte
    /// und die Anzeigeformen von Nummer, Belegart und Status.
    /// </summary>
    public sealed class BelegSuchQuelle
    {
        /// <summary>
        /// Only the document is required, and a null one throws at once. Customer, texts and
        /// display forms are optional init values and may stay null.
        /// </summary>
        public BelegSuchQuelle(Dokument beleg)
        {
            Beleg = beleg ?? throw new System.ArgumentNullException(nameof(beleg));
        }

        public Dokument Beleg { get; }
        public Kunde Kunde { get; init; }
        public string Einleitungstext { get; init; }
        public string Schlusstext { get; init; }

        /// <summary>Die Nummer, wie sie auf Ausdruck und Mail steht.</summary>
        public string NummerGedruckt { get; init; }

        /// <summary>Die Belegart, wie sie der Bildschirm zeigt.</summary>
        public string BelegartAnzeige { get; init; }

        /// <summary>Der Status, wie ihn der Bildschirm zeigt.</summary>
        public string StatusAnzeige { get; init; }

        /// <summary>
        /// Nummer und Belegart der Belege, mit denen dieser Beleg verknüpft ist.
        /// </summary>
        public IReadOnlySet<(string NummerWort, string ArtWort)> VorgangHinterRechnung { get; init; }
    }
}
