/*
 * Maps open-item results and correction lifecycle data to the status texts, badge labels and hex
 * colours used for display and for the stored document status. The OffenePostenErgebnis mappers
 * share one priority order, cancelled before draft before goodwill, and fall back to the plain
 * document text. ResolveDokumentStatusAfterZahlung decides, after a payment, whether a settled
 * invoice becomes Abgeschlossen or keeps its stored text. The correction helpers run in a chain:
 * the zero-amount rule comes first, then the lifecycle bridge.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Einheitliche Status-Texte, Badge-Labels und Farben.
/// </summary>
public static class RechnungStatusService
{
    /// <summary>
    /// These texts are also compared case-insensitively against stored DokumentStatus values, here
    /// and in the payment status code, so renaming one changes which existing documents match.
    /// </summary>
    public const string TextOffen = "Offen";
    public const string TextTeilweiseBezahlt = "Teilweise bezahlt";
    public const string TextAbgeschlossen = "Abgeschlossen";
    public const string TextStorniert = "Storniert";
    public const string TextEntwurf = "Entwurf";
    public const string TextUeberfaellig = "Ueberfaellig";
    public const string TextAbgemahnt = "Abgemahnt";

    public const string BadgeGuthaben = "Guthaben";
    public const string BadgeUeberkorrigiert = "Ueberkorrigiert";
    public const string BadgeKulanz = "Kulanz";

    /// <summary>Anzeigetext für Kulanzerledigung.</summary>
    public const string TextErledigtKulanz = "Erledigt (Kulanz)";

    /// <summary>
    /// For results from Berechne this gives the same text as mapping EmpfohlenerStatus: settled or
    /// credit both mean open ≤ tolerance, so an overpaid invoice also reads Abgeschlossen.
    /// </summary>
    public static string ToDokumentStatusText(OffenePostenErgebnis ergebnis)
    {
        if (ergebnis.IstStorniert)
            return TextStorniert;
        if (ergebnis.IstEntwurf)
            return TextEntwurf;
        if (ergebnis.IstKulanz)
            return TextAbgeschlossen;
        if (ergebnis.IstAusgeglichen || ergebnis.IstGuthaben)
            return TextAbgeschlossen;
        if (ergebnis.SummeZahlungen <= RechnungOffenePostenService.Tolerance)
            return TextOffen;
        return TextTeilweiseBezahlt;
    }

    /// <summary>
    /// Anzeige/KPI-Text aus dem OP-Ergebnis.
    /// </summary>
    public static string ToAnzeigeStatusText(OffenePostenErgebnis ergebnis)
    {
        // Differs from the document text only for goodwill, which gets its own label instead of
        // Abgeschlossen.
        if (ergebnis.IstStorniert)
            return TextStorniert;
        if (ergebnis.IstEntwurf)
            return TextEntwurf;
        if (ergebnis.IstKulanz)
            return TextErledigtKulanz;
        return ToDokumentStatusText(ergebnis);
    }

    /// <summary>
    /// Null or any other text gives false; case is ignored, so a lowercase stored value still
    /// counts.
    /// </summary>
    public static bool IsAbgeschlossenStatus(string? status)
        => string.Equals(status, TextAbgeschlossen, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rechnungskorrektur ohne Betrag → „Abgeschlossen“, sonst der übergebene Status.
    /// </summary>
    public static string ResolveRechnungskorrekturStatus(decimal korrekturBruttoSumme, string? uiStatus)
    {
        // Amounts within ±0.005 count as zero: 0.004 gives Abgeschlossen, while −0.01 returns
        // uiStatus unchanged, even when it is null.
        if (Math.Abs(korrekturBruttoSumme) <= RechnungOffenePostenService.Tolerance)
            return TextAbgeschlossen;
        return uiStatus;
    }

    /// <summary>
    /// Bridge: Anzeige-Status aus Lebenszyklus-Enum; sonst der Basisstatus.
    /// </summary>
    public static string BridgeKorrekturstatus(
        Korrekturstatus? lebenszyklus,
        string? basisStatus)
    {
        // A null lifecycle, like any value other than Storniert or Entwurf, keeps the base status.
        if (lebenszyklus == Korrekturstatus.Storniert)
            return TextStorniert;
        if (lebenszyklus == Korrekturstatus.Entwurf)
            return TextEntwurf;
        return basisStatus;
    }

    /// <summary>
    /// Standalone-Korrektur-Grid: Basisstatus je nach Bezug, Regel Betrag&nbsp;0 → „Abgeschlossen“,
    /// danach Bridge aus dem Lebenszyklus-Enum („Entwurf“/„Storniert“).
    /// </summary>
    public static string ComputeRechnungskorrekturDokumentStatus(
        Korrekturstatus lebenszyklus,
        decimal korrekturBruttoSumme,
        bool hatBezug)
    {
        // The base text is the description of Erfolgt when a reference exists, otherwise of
        // Erstellt.
        var basis = EnumHelper.GetDescriptionFromValue(
            hatBezug
                ? RechnungskorrekturStatus.Erfolgt
                : RechnungskorrekturStatus.Erstellt);
        // The bridge runs last, so a draft or cancelled lifecycle wins even over the zero-amount
        // Abgeschlossen.
        return BridgeKorrekturstatus(lebenszyklus, ResolveRechnungskorrekturStatus(korrekturBruttoSumme, basis));
    }

    /// <summary>
    /// DokumentStatus nach Zahlung/Ausgleich neu ableiten.
    /// Storno/Entwurf sind im OP bereits gesetzt. Bei Ausgleich: Abgeschlossen oder bestehender Status.
    /// </summary>
    public static string ResolveDokumentStatusAfterZahlung(
        string? currentStatus,
        OffenePostenErgebnis ergebnis,
        bool? setAbgeschlossen)
    {
        // Cancelled and draft results map directly; the current status and setAbgeschlossen are
        // ignored.
        if (ergebnis.IstStorniert || ergebnis.IstEntwurf)
            return ToDokumentStatusText(ergebnis);

        // While anything is still open, the text is recomputed, so even a document stored as
        // Abgeschlossen becomes Offen or Teilweise bezahlt again.
        if (!ergebnis.IstAusgeglichen && !ergebnis.IstGuthaben)
            return ToDokumentStatusText(ergebnis);

        // From here on the invoice is settled or in credit; an existing Abgeschlossen is kept
        // whatever setAbgeschlossen says.
        if (IsAbgeschlossenStatus(currentStatus))
            return TextAbgeschlossen;

        if (setAbgeschlossen == true)
            return TextAbgeschlossen;

        // false keeps any non-blank stored status, for example Abgemahnt; a blank status falls
        // back to Offen.
        if (setAbgeschlossen == false)
        {
            if (!string.IsNullOrWhiteSpace(currentStatus))
                return currentStatus!;
            return TextOffen;
        }

        // Reached only when setAbgeschlossen is null, which therefore behaves like true.
        return TextAbgeschlossen;
    }

    /// <summary>
    /// NichtBezahlt shares the Offen text; enum values without a case fall back to their name.
    /// </summary>
    public static string ToDokumentStatusText(RechnungStatus status)
        => status switch
        {
            RechnungStatus.Offen => TextOffen,
            RechnungStatus.TeilweiseBezahlt => TextTeilweiseBezahlt,
            RechnungStatus.Abgeschlossen => TextAbgeschlossen,
            RechnungStatus.Storniert => TextStorniert,
            RechnungStatus.Entwurf => TextEntwurf,
            RechnungStatus.NichtBezahlt => TextOffen,
            RechnungStatus.Ueberfaellig => TextUeberfaellig,
            RechnungStatus.Abgemahnt => TextAbgemahnt,
            _ => status.ToString()
        };

    /// <summary>
    /// Goodwill outranks overcorrection, which outranks credit, so an invoice that is both
    /// overcorrected and in credit shows Ueberkorrigiert.
    /// </summary>
    public static string ToBadgeText(OffenePostenErgebnis ergebnis)
    {
        if (ergebnis.IstStorniert)
            return TextStorniert;
        if (ergebnis.IstEntwurf)
            return TextEntwurf;
        if (ergebnis.IstKulanz)
            return BadgeKulanz;
        if (ergebnis.IstUeberkorrigiert)
            return BadgeUeberkorrigiert;
        if (ergebnis.IstGuthaben)
            return BadgeGuthaben;
        return ToDokumentStatusText(ergebnis);
    }

    /// <summary>#RRGGBB für Badges ohne System.Drawing-Abhängigkeit.</summary>
    public static string ToColorHex(OffenePostenErgebnis ergebnis)
    {
        // Same priority as ToBadgeText, extended by settled, then partly paid (any payment above
        // tolerance), and finally open.
        if (ergebnis.IstStorniert)
            return "#9E9E9E";
        if (ergebnis.IstEntwurf)
            return "#607D8B";
        if (ergebnis.IstKulanz)
            return "#00897B";
        if (ergebnis.IstUeberkorrigiert)
            return "#E53935";
        if (ergebnis.IstGuthaben)
            return "#1976D2";
        if (ergebnis.IstAusgeglichen)
            return "#2E7D32";
        if (ergebnis.SummeZahlungen > RechnungOffenePostenService.Tolerance)
            return "#F9A825";
        return "#455A64";
    }
}
