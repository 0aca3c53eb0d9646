/*
 * Result types for matching import rows against products: scored candidates, one match result per
 * source row together with the user's decision, and per-row price and stock findings. Each type
 * carries the QuellZeilenNr of the row it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BribeRio.Database.Analyse.Ki.Import;

/// <summary>
/// Ein Match-Kandidat fuer eine Quellzeile.
/// </summary>
public sealed class AiProduktKandidat
{
    public int ProduktId { get; init; }
    public string ArtikelNr { get; init; } = "";
    public string Bezeichnung { get; init; } = "";
    public decimal PreisNetto { get; init; }
    public decimal PreisBrutto { get; init; }
    public decimal UstProzent { get; init; }
    public decimal Score { get; init; }
    public int? LagerVerfuegbar { get; init; }
}

public sealed class AiProduktMatchErgebnis
{
    public int QuellZeilenNr { get; init; }
    public AiProduktMatchTyp Typ { get; init; } = AiProduktMatchTyp.Keine;
    public decimal Confidence { get; init; }
    public int? ProduktId { get; init; }
    public string? ProduktArtikelNr { get; init; }
    public string? ProduktBezeichnung { get; init; }
    public decimal? ProduktPreisNetto { get; init; }
    public decimal? ProduktPreisBrutto { get; init; }
    public decimal? ProduktUstProzent { get; init; }
    public bool ProduktIstDienstleistung { get; init; }
    public IReadOnlyList<AiProduktKandidat> Kandidaten { get; init; } = Array.Empty<AiProduktKandidat>();
    /// <summary>
    /// True bei mehrdeutigen Faellen: der Benutzer muss ein Produkt waehlen
    /// oder "freie Position" ausdruecklich bestaetigen.
    /// </summary>
    public bool BenutzerEntscheidungNoetig { get; init; }
    /// <summary>Vom Benutzer gewaehltes Produkt je Zeile.</summary>
    public int? BenutzerProduktId { get; set; }
    /// <summary>Benutzer hat ausdruecklich "freie Position" bestaetigt.</summary>
    public bool BenutzerFreiePosition { get; set; }

    /// <summary>
    /// Example: a result with BenutzerEntscheidungNoetig true stays undecided until
    /// BenutzerProduktId is set or BenutzerFreiePosition is true. A result without that flag counts
    /// as decided at once.
    /// </summary>
    public bool IstEntschieden => !BenutzerEntscheidungNoetig
        || BenutzerProduktId.HasValue || BenutzerFreiePosition;
}

public sealed class AiPreisAbweichung
{
    public int QuellZeilenNr { get; init; }
    public decimal DateiPreisNetto { get; init; }
    public decimal BribeRioPreisNetto { get; init; }
    /// <summary>
    /// Positive when the file price is higher: 12.50 in the file against 10.00 stored gives 2.50
    /// per unit.
    /// </summary>
    public decimal DifferenzJeEinheit => DateiPreisNetto - BribeRioPreisNetto;
    public string Bezeichnung { get; init; } = "";
}

public sealed class AiLagerWarnung
{
    public int QuellZeilenNr { get; init; }
    public decimal Verfuegbar { get; init; }
    public decimal Benoetigt { get; init; }
    /// <summary>
    /// Clamped at zero: needing 10 with 8 available gives 2, and needing 5 with 8 available gives
    /// 0.
    /// </summary>
    public decimal Fehlmenge => Math.Max(0m, Benoetigt - Verfuegbar);
    public string Bezeichnung { get; init; } = "";
}
