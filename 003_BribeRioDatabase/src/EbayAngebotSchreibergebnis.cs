/*
 * Holds the outcome of writing an eBay offer as an immutable record set through object
 * initializers; record equality compares every property, but the list in Entfernt is compared by
 * reference, not by content.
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
    public sealed record EbayAngebotSchreibergebnis
    {
        public Guid Id { get; init; }
        public EbayAngebotSchreibstatus Status { get; init; }
        public int Version { get; init; }
        public DateTime? GeaendertUtc { get; init; }
        public string AktuellerStatus { get; init; }
        public string AktuelleItemId { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a result that omits this list can be enumerated without a
        /// null check.
        /// </summary>
        public IReadOnlyList<Guid> Entfernt { get; init; } = Array.Empty<Guid>();
        public Guid? ItemIdBelegtVon { get; init; }
    }
}
