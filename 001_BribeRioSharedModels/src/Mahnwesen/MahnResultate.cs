/*
 * Result kinds for saving dunning settings, occupying a dunning level and reserving a dunning
 * dispatch; Gespeichert or Erhalten is member 0 of each.
 */
using BribeRio.SharedModels.FileCabinet;

namespace BribeRio.SharedModels.Mahnwesen;

public enum MahnEinstellungenSpeicherArt
{
    Gespeichert,
    Konflikt,
    NichtVerfuegbar,
    Ungueltig,
    GebuehrenNichtVerfuegbar,
}

public enum MahnStufenBelegungArt
{
    Erhalten,
    Belegt,
    NichtVerfuegbar,
}

public enum MahnVersandReservierungArt
{
    Erhalten,
    Belegt,
    SchonVersendet,
    NichtVerfuegbar,
}
