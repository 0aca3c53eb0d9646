/*
 * Defines immutable records that bundle inventory campaign data for reading, two exceptions that
 * tag a failed save with its campaign id, and a helper that turns a started campaign into a JSON
 * object. The report basis record nests the protocol and responsibilities views beside the
 * campaign state and positions. The helper reads properties of the passed inventory, so it needs a
 * non-null one.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.Lager;

public sealed record InventurZustaendigkeitenAnsicht(
    bool Verfuegbar,
    IReadOnlyList<InventurKampagnePerson> Team,
    IReadOnlyList<InventurKampagnePlatzZuweisung> Zuweisungen,
    InventurZustaendigkeitenStand Stand);

public sealed record InventurKampagneProtokollAnsicht(
    bool Verfuegbar,
    IReadOnlyList<InventurKampagneProtokollEintrag> Eintraege);

/// <summary>
/// Both value figure fields default to null, so a basis can be built without them, or with only the
/// error that kept them from loading.
/// </summary>
public sealed record InventurKampagnenBerichtGrundlage(
    InventurKampagnenStand Stand,
    IReadOnlyList<InventurPosition> Positionen,
    InventurKampagneProtokollAnsicht Protokoll,
    InventurZustaendigkeitenAnsicht Zustaendigkeiten,
    InventurWertzahlenAnsicht Wertzahlen = null,
    Exception WertzahlenFehler = null);

public sealed class InventurProtokollNichtGespeichertException : InvalidOperationException
{
    /// <summary>
    /// The inner exception is optional here, while the scope exception below always requires one.
    /// </summary>
    public InventurProtokollNichtGespeichertException(int kampagneId, string meldung, Exception? innere = null)
        : base(meldung, innere)
    {
        KampagneId = kampagneId;
    }

    public int KampagneId { get; }
}

public sealed class InventurUmfangNichtGespeichertException : InvalidOperationException
{
    public InventurUmfangNichtGespeichertException(int kampagneId, string meldung, Exception innere)
        : base(meldung, innere)
    {
        KampagneId = kampagneId;
    }

    public int KampagneId { get; }
}

internal static class InventurKampagnenStartFormat
{
    public static JObject Auftrag(LagerplatzInventur k, int kampagneId, int firmaId, Guid benutzerId)
    {
        return JObject.FromObject(new
        {
            firma_id = firmaId,
            kampagne_id = kampagneId,
            benutzer_id = benutzerId,
            lagerort_id = k.LagerortId,
            inventur_nummer = k.InventurNummer,
            stichtag = k.Stichtag,
            typ_int = (int)k.InventurTyp,
            gestartet_am = k.GestartetAm,
            gestartet_von_name = k.GestartetVonName,
            verantwortlich_von = k.VerantwortlichVon,
            verantwortlich_von_name = k.VerantwortlichVonName,
            blindzaehlung = k.Blindzaehlung,
            bemerkung = k.Bemerkung
        });
    }
}
