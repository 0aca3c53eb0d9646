using System.Text.Json;
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database.ShopBestand;

/// <summary>Arbeitsbestand je Artikel und Lagerort.</summary>
public sealed record OoBestandZeile(int ProduktId, int LagerortId, int Menge);

/// <summary>Journalzeile des Kanals mit Mengenänderung und Referenz.</summary>
public sealed record KanalJournalZeile(long Id, int ProduktId, int MengeDelta, string? Referenz);

/// <summary>
/// Links a product id to its article number.
/// </summary>
public sealed record OoArtikelKopf(int ProduktId, string ArtikelNr);
