/*
 * Defines immutable records for replacing eBay live rows. A job bundles a status, an optional
 * fetch time, the rows and the delivered strings; each row carries an expected version and its
 * data; a positional record returns five counts. Strings and collections that are left out default
 * to empty values rather than null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Http;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using BribeRio.SharedModels;
using Supabase;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database
{
    public sealed record EbayLiveZeile
    {
        public Guid Id { get; init; }
        public int ErwarteteVersion { get; init; }
        public string ItemId { get; init; } = "";
        public int? ProduktId { get; init; }
        public string Titel { get; init; } = "";
        public string Sku { get; init; } = "";
        /// <summary>
        /// Defaults to the text of an empty JSON object, so parsing a row without data still
        /// succeeds.
        /// </summary>
        public string DatenJson { get; init; } = "{}";
        public DateTime? ErstelltUtc { get; init; }
        public bool GeaendertJetzt { get; init; }
        public bool InhaltGeaendert { get; init; }
    }

    public sealed record EbayLiveErsetzenAuftrag
    {
        public string Status { get; init; } = "";
        public DateTime? AbrufUtc { get; init; }
        public IReadOnlyList<EbayLiveZeile> Zeilen { get; init; } = Array.Empty<EbayLiveZeile>();
        public IReadOnlyCollection<string> Geliefert { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// All five counts are ints passed by position, so swapping two arguments still compiles.
    /// </summary>
    public sealed record EbayLiveErsetzenErgebnis(int Geschrieben, int Neu, int Uebersprungen, int Ausgeblendet, int Entfernt);
}
