using System;
using System.Collections.Concurrent;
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
    /// <summary>
    /// Ergebnis einer eBay-Löschung.
    /// </summary>
    public sealed record EbayAngebotLoeschergebnis(
        EbayAngebotLoeschstatus Status,
        string AktuellerStatus = null,
        string AktuelleItemId = null,
        int Version = 0);
}
