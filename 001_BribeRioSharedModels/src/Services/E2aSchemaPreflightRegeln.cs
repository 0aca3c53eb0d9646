/*
 * Builds an E2aPreflightUrteil from an E2aSchemaBefund. Every failed check adds a text to Blocker
 * and a coded E2aUiMeldung to BlockerUi, and both permissions are derived from these lists at the
 * end. Reading needs fewer conditions than applying.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Beurteilt den Schemabefund vor dem Nachtragen der Positionskennungen: ohne die Tabellen Dokumente und
    /// Firmen, eine zulässige Positionsspalte und eine nicht leere RowVer-Spalte vom Typ rowversion wird nichts
    /// geschrieben. Nur die Namen aus <see cref="ZulaessigePositionsspalten"/> gelangen in Abfragetexte.
    /// </summary>
    public static class E2aSchemaPreflight
    {
        /// <summary>
        /// Column names are matched against this list ignoring case.
        /// </summary>
        public static IReadOnlyList<string> ZulaessigePositionsspalten { get; } = new[] { "PositionenJson", "Positionen" };

        public static E2aPreflightUrteil Beurteile(E2aSchemaBefund? schema)
        {
            var urteil = new E2aPreflightUrteil();
            // Keeps Blocker and BlockerUi in step, with one entry each per failed check.
            void Blocker(string text, E2aUiMeldungCode code)
            {
                urteil.Blocker.Add(text);
                urteil.BlockerUi.Add(new E2aUiMeldung(code));
            }

            // Without a schema, only this one blocker is recorded, and neither permission flag is
            // set here.
            if (schema is null)
            {
                Blocker("Die Schemaangaben konnten nicht gelesen werden.", E2aUiMeldungCode.SchemaDetailsUnavailable);
                return urteil;
            }

            foreach (var tabelle in new[] { "Dokumente", "Firmen" })
                if (!schema.VorhandeneTabellen.Contains(tabelle, StringComparer.OrdinalIgnoreCase))
                    Blocker($"Die Tabelle {tabelle} fehlt.", E2aUiMeldungCode.SchemaTableMissing);

            bool spalteZulaessig = false;
            // There are three cases: empty, not listed, or listed. Only a listed name, in any
            // letter case, marks the column usable.
            if (string.IsNullOrWhiteSpace(schema.Positionsspalte))
                Blocker("Dokumente hat keine Positionsspalte (PositionenJson oder Positionen).", E2aUiMeldungCode.SchemaPositionColumnMissing);
            else if (!ZulaessigePositionsspalten.Contains(schema.Positionsspalte, StringComparer.OrdinalIgnoreCase))
                Blocker($"Die Positionsspalte {schema.Positionsspalte} ist nicht zulässig.", E2aUiMeldungCode.SchemaPositionColumnInvalid);
            else
                spalteZulaessig = true;

            // The RowVer checks form one chain, so at most one RowVer blocker is reported. The
            // type timestamp is accepted as well as rowversion.
            if (!schema.RowVerVorhanden)
                Blocker("Dokumente hat keine Spalte RowVer.", E2aUiMeldungCode.SchemaRowVersionMissing);
            else if (string.IsNullOrWhiteSpace(schema.RowVerTyp))
                Blocker("Der Typ der Spalte RowVer ist unbekannt.", E2aUiMeldungCode.SchemaRowVersionTypeUnknown);
            else if (!string.Equals(schema.RowVerTyp, "timestamp", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(schema.RowVerTyp, "rowversion", StringComparison.OrdinalIgnoreCase))
                Blocker($"Die Spalte RowVer hat den Typ {schema.RowVerTyp} statt rowversion.", E2aUiMeldungCode.SchemaRowVersionTypeInvalid);
            else if (!schema.RowVerNotNull)
                Blocker("Die Spalte RowVer lässt NULL zu.", E2aUiMeldungCode.SchemaRowVersionNullable);

            // Reading needs only a usable column and both tables, so RowVer problems do not block
            // it. For example, a nullable RowVer gives LesenErlaubt true but ApplyErlaubt false.
            urteil.LesenErlaubt = spalteZulaessig && urteil.BlockerUi.All(b => b.Code != E2aUiMeldungCode.SchemaTableMissing);
            // Applying needs a verdict with no blocker at all.
            urteil.ApplyErlaubt = urteil.Blocker.Count == 0;
            return urteil;
        }
    }
}
