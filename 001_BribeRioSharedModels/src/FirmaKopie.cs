using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels.Ebay.Vorlagen;
using Supabase;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using static System.Net.Mime.MediaTypeNames;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Copies the stored fields of one Firma onto another by reflection. Systemfelder is only an
    /// offered exclusion list and applies only when a caller passes it as ausser.
    /// </summary>
    public static class FirmaKopie
    {
        /// <summary>
        /// Spalten des Models, die beim Abgleich ausgenommen werden können
        /// (als <c>ausser</c> an <see cref="Uebernehmen"/> übergeben).
        /// </summary>
        public static readonly IReadOnlyCollection<string> Systemfelder = new HashSet<string>(StringComparer.Ordinal)
        {
            nameof(Firma.Id), nameof(Firma.Created_At), nameof(Firma.User_Id),
            nameof(Firma.Firmen_key), nameof(Firma.FirmenHash), nameof(Firma.Licenses),
            nameof(Firma.TeamStatusAktiv), nameof(Firma.Erstelldatum),
        };

        /// <summary>
        /// Gespeicherte Felder der Firma: alle mit Column- oder PrimaryKey-Attribut
        /// (also auch Id) – abgeleitete/berechnete Spalten ohne Attribut bleiben außen vor.
        /// </summary>
        private static readonly PropertyInfo[] GespeicherteFelder = typeof(Firma)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .Where(p => p.GetCustomAttribute<ColumnAttribute>() != null
                     || p.GetCustomAttribute<PrimaryKeyAttribute>() != null)
            .ToArray();

        /// <summary>
        /// Erzeugt eine Kopie der übergebenen Firma. Null, wenn keine
        /// Vorlage vorhanden ist. Alle gespeicherten Felder werden übertragen (siehe
        /// <see cref="Uebernehmen"/>).
        /// </summary>
        /// <param name="quelle">Vorlage; darf null sein.</param>
        public static Firma Erstelle(Firma quelle)
        {
            // A missing template returns null instead of throwing, unlike Uebernehmen, which
            // rejects null on both sides.
            if (quelle == null)
            {
                return null;
            }

            var kopie = new Firma();
            // No ausser is passed, so every stored field is copied, including Id and the other
            // system fields. The copy therefore carries the source's primary key.
            Uebernehmen(quelle, kopie);
            // Bankverbindungen werden per Referenz übernommen.
            kopie.Bankverbindungen = quelle.Bankverbindungen;
            return kopie;
        }

        /// <summary>
        /// Trägt alle gespeicherten Felder von <paramref name="von"/> nach <paramref name="nach"/>.
        /// Felder, die im Ziel bereits den gleichen Inhalt haben, werden nicht erneut gesetzt.
        /// </summary>
        /// <param name="von">Quelle.</param>
        /// <param name="nach">Ziel-Firma, deren Felder ersetzt werden.</param>
        /// <param name="ausser">
        /// Optionale Feldnamen, die vom Abgleich ausgenommen werden sollen.
        /// Null oder leer = gesamter Datensatz.
        /// </param>
        public static void Uebernehmen(Firma von, Firma nach, IReadOnlyCollection<string> ausser = null)
        {
            if (von == null)
            {
                throw new ArgumentNullException(nameof(von));
            }
            if (nach == null)
            {
                throw new ArgumentNullException(nameof(nach));
            }

            // The field list is built once per process. Properties without a Column or PrimaryKey
            // attribute are never touched.
            foreach (var feld in GespeicherteFelder)
            {
                // Exclusions are matched against C# property names, such as nameof(Firma.Id), not
                // against database column names.
                if (ausser != null && ausser.Contains(feld.Name))
                {
                    continue;
                }

                var wert = feld.GetValue(von);
                // Equal values are skipped so that the target's setters do not run, and so do not
                // raise change notifications. Reference values are assigned as the same object, so
                // source and target then share it.
                if (!Equals(wert, feld.GetValue(nach)))
                {
                    feld.SetValue(nach, wert);
                }
            }
        }
    }

}
