using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Lager;

namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Was eine Beleg-Bebuchung der Reservierung schuldet: die Zeilen plus die
/// beiden Schlüssel – der der Zeile (neu ↔ alt), der des Kopfes über alle
/// Zeilen hinweg. Reines Werkzeug und rein fachlich, ohne Datenbank-Wissen:
/// die Zeilen-Sätze sagen zu ihrem Schlüssel, ob es eine ist. So treiben
/// Beleg und HauptFenster dieselben Regeln</summary>
public sealed record BelegLagerbuchungsVorgabe(
    string BelegTyp,
    string BelegNummer,
    VerkaufsBuchungsModus Modus,
    string Referenz,
    string RueckgabeReferenz,
    IReadOnlyList<string> ReferenzenBisher,
    IReadOnlyList<VerkaufsBuchungsZeile> Zeilen)
{
    /// <summary>Nimmt die Vorgabe als Auftrag an die Schlange – mit einer frischen
    /// VorgangsId (nur eine Vorgabe vom Http-Umschlag trägt die des anderen
    /// Teilnehmers auf dem Draht mit sich, siehe Richtlinie 04). Mit im Auftrag:
    /// wer den Beleg – so er gerade in Bearbeitung ist –, und was geschehen soll</summary>
    public VerkaufsBuchungsAuftrag AlsAuftrag(
        int firmaId,
        Guid vorgangId,
        string ursache,
        Guid? benutzerId = null,
        string? benutzerName = null,
        DateTime datumUtc = default)
        => new()
        {
            FirmaId = firmaId,
            BelegTyp = BelegTyp,
            BelegNummer = BelegNummer,
            Modus = Modus,
            Referenz = Referenz,
            RueckgabeReferenz = RueckgabeReferenz,
            ReferenzenBisher = ReferenzenBisher,
            DatumUtc = datumUtc,
            VorgangId = vorgangId,
            Ursache = ursache ?? "",
            BenutzerId = benutzerId,
            BenutzerName = benutzerName ?? "",
            // Die Schrift der Teilmenge tut ohne die Zeilen nichts – sie wird
            // unterwegs aus RMAs abgeleitet und nicht im Auftrag versendet
            Zeilen = Modus == VerkaufsBuchungsModus.Teilrueckgabe
                ? Array.Empty<VerkaufsBuchungsZeile>()
                : Zeilen ?? Array.Empty<VerkaufsBuchungsZeile>(),
        };
}
