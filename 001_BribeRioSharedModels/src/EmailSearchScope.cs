using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Sucheingrenzung aus den Panels links (Konto/Favoriten), Ordner-Ebenen-Menü
    /// oben (FolderPath/GroupIds, Semantik aus Model_Cmd_Email.SelectList)
    /// und Filterpanel oben (Felder/Ordner/Datum/Status/Gelesen/Anhang/Kategorie).
    /// </summary>
    public sealed class EmailSearchScope
    {
        /// <summary>in welchem Feld der Begriff stehen muss</summary>
        public EmailSuchFelder Felder { get; set; } = EmailSuchFelder.Alle;

        public int KontoId { get; set; }
        /// <summary>
        /// The reference-typed filters have no initializer, so a fresh scope holds null rather than
        /// empty lists or strings.
        /// </summary>
        public string FolderPath { get; set; }
        public bool Favorites { get; set; }
        public IReadOnlyList<int> GroupIds { get; set; }
        public int? Status { get; set; }          // 0/1/2 – aus dem Ordnerpfad abgeleitet
        public string Category { get; set; }      // direkt aus dem Model, nicht per Begriff verborgen

        /// <summary>Mehrkonto-Suche: erlaubte Konten im Systemverbund. Leer = unabhängig vom Konto.</summary>
        public IReadOnlyList<int> KontoIds { get; set; }
        public bool AlleOrdner { get; set; }
        public IReadOnlyList<string> FolderPaths { get; set; }
        public IReadOnlyList<EmailSuchOrdner> Ordner { get; set; }
        public bool OhnePapierkorbUndSpam { get; set; }

        /// <summary>
        /// Von is inclusive and Bis exclusive, so to cover one whole day, set Bis to the following
        /// midnight.
        /// </summary>
        public DateTime? Von { get; set; }        // Datum >= von
        public DateTime? Bis { get; set; }        // Datum < bis
        public bool NurUngelesen { get; set; }    // IsRead = false
        public bool NurMitAnhang { get; set; }    // IsAttachment (vom Client geprüft)
        public bool NurFavoriten { get; set; }    // IstFavorit = true
    }
}
