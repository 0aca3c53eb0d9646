/*
 * Carries one parsed search term as an immutable value, with its text, field choice, word-sequence
 * flag and spelling variants set once in the constructor and exposed through getter-only
 * properties.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels
{
    /// <summary>Ein geparster Suchbegriff samt Feldwahl, Wortfolge-Merker und Schreibvarianten.</summary>
    public sealed class EmailSuchBegriff
    {
        public EmailSuchBegriff(string text, EmailSuchFelder felder, bool istWortfolge, IReadOnlyList<string> varianten)
        {
            Text = text;
            Felder = felder;
            IstWortfolge = istWortfolge;
            // Nothing here checks the list, so it is stored as passed and may be null.
            Varianten = varianten;
        }

        public string Text { get; }
        public EmailSuchFelder Felder { get; }
        public bool IstWortfolge { get; }
        public IReadOnlyList<string> Varianten { get; }
    }
}
