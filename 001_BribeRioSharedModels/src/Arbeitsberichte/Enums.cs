/*
 * Work report enums: status, outcome, the area an entry belongs to, and PDF generation state; all
 * values are implicit from 0.
 */
namespace BribeRio.SharedModels.Arbeitsberichte;

public enum ArbeitsberichtStatus { Entwurf, InBearbeitung, BereitFuerBuero, KlaerungErforderlich, Erledigt, ZurueckErlaubt }
public enum ArbeitsberichtErgebnis { Offen, AllesInOrdnung, KlaerungErforderlich }
public enum ArbeitsberichtBereich { Wareneingang, Qs, Einkauf, Service, Auftragszentrum, Entwicklung, BenutzerNotiz, Abschluss }
public enum ArbeitsberichtPdfStatus { Offen, Erstellt, Fehler }
