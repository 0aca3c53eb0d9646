/*
 * Receipt check outcome, from recognized to warning; values are implicit from 0.
 */
namespace BribeRio.SharedModels.Beleg;
public enum BelegPruefStatus { Erkannt, Vorschlag, Pruefen, Warnung }
