using System;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Wird geworfen, wenn eine Funktion des Einkaufs ein Update der Datenbank braucht, das noch fehlt.
/// Die Meldung nennt das im Klartext, statt den Rohfehler durchzureichen.
/// </summary>
public sealed class EinkaufNichtEingerichtetException : Exception
{
  public const string NichtInsLager = "nicht_ins_lager";

  public const string Meldung =
    "Diese Funktion des Einkaufs braucht ein Update der Datenbank (Migration 367).";

  /// <summary>
  /// The message starts with the function name, and the inner exception is kept for the raw error.
  /// </summary>
  public EinkaufNichtEingerichtetException(string funktion, Exception? innen = null)
    : base($"{funktion}: {Meldung}", innen)
  {
    Funktion = funktion;
  }

  public string Funktion { get; }

  /// <summary>
  /// Erkennt an der Fehlermeldung, dass die genannte Spalte in der Datenbank fehlt
  /// (z. B. PostgREST PGRST204 oder PostgreSQL 42703).
  /// </summary>
  public static bool IstFehlend(Exception? ex, string spalte) =>
    IstFehlend(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex), spalte);

  public static bool IstFehlend(string? text, string spalte)
  {
    // A blank column name must not match, because every string contains the empty string and any
    // error carrying one of the codes would count.
    if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(spalte))
    {
      return false;
    }

    // Both the column name and a missing-column marker must appear, so an unrelated error that
    // merely mentions the column is passed on unchanged.
    return text.Contains(spalte, StringComparison.OrdinalIgnoreCase)
           && (text.Contains("PGRST204", StringComparison.Ordinal)
               || text.Contains("42703", StringComparison.Ordinal)
               || text.Contains("could not find the", StringComparison.OrdinalIgnoreCase)
               || text.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Invalid column name", StringComparison.OrdinalIgnoreCase) // MSSQL
               || text.Contains("Ungültiger Spaltenname", StringComparison.OrdinalIgnoreCase));
  }
}
