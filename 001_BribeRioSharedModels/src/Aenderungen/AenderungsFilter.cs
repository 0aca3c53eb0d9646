using System;
using System.Linq;

namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Die Bedienung des Änderungen-Fensters: Bereich, Art, Person, Freitext.
    ///
    /// Alle Felder sind optional. Ein leerer Filter zeigt alles – das ist bewusst
    /// der Grundzustand des Fensters, sofern der Benutzer die Rechte dazu hat.
    /// Die *Sichtbarkeit* regelt nicht dieser Filter, sondern
    /// <see cref="AenderungsSichtbarkeit"/>.
    /// </summary>
    public sealed record AenderungsFilter
    {
        public AenderungsBereich? Bereich { get; init; }
        public AenderungsArt? Art { get; init; }
        public string? Person { get; init; }
        public string Suche { get; init; } = "";

        public static AenderungsFilter Alle { get; } = new();

        public bool Passt(Aenderung a)
        {
            if (a is null) return false;
            if (Bereich.HasValue && a.Bereich != Bereich.Value) return false;
            if (Art.HasValue && a.Art != Art.Value) return false;
            // Compared ordinally against the person key, not the display name; an empty Person
            // filters nothing.
            if (!string.IsNullOrEmpty(Person)
                && !string.Equals(AenderungsPersonen.Schluessel(a), Person, StringComparison.Ordinal)) return false;

            // A null or blank search yields no words and lets everything through; only spaces
            // separate words.
            var worte = (Suche ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (worte.Length == 0) return true;

            // Null fields join as empty text; the newline keeps a word from matching across two
            // neighbouring fields.
            var heuhaufen = string.Join("\n", new[]
                {
                    a.Wer, a.DatensatzArt, a.DatensatzName, a.Kontext, a.Text, a.Herkunft
                }.Concat(a.Felder.SelectMany(f => new[] { f.Feld, f.Vorher, f.Nachher })));

            // UND-Verknüpfung: jedes Wort muss irgendwo vorkommen, nicht unbedingt im selben Feld
            return worte.All(w => heuhaufen.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        }
    }
}
