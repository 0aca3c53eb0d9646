/*
 * Turns the year's confirmed deduction cases into amounts for the 2026 profit-and-loss form
 * fields. Each field and amount pair goes to the addieren callback, and the method returns the IDs
 * of the source positions those cases replace. A first pass validates every case, stores its
 * expense and input VAT in gueltig, and reports each rejection through EuerFormular2026.Melde.
 * Cross-case passes then drop gifts whose recipient has an unfinished case and commuting cases
 * that share a calendar day, and they compute per-recipient gift totals and the yearly commuting
 * comparison. A second pass splits each remaining case into deductible and non-deductible parts by
 * its Art, posting only when the whole case succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer.Formular
{
internal static class EuerAbzugsrechner2026
{
 /// <summary>
 /// Abziehbar, NichtAbziehbar and Rechenweg are reset on every case first, so any rejected case
 /// ends with null amounts. The returned set holds source IDs only of cases that were actually
 /// posted.
 /// </summary>
 internal static System.Collections.Generic.HashSet<string> Anwenden(EuerFormularStand s,System.Action<string,decimal>addieren)
 {var erfasst=new System.Collections.Generic.HashSet<string>();
// Collects every source ID named more than once across all cases, counting expense and VAT lists
// together; a repeat inside one case also counts, and every case naming such an ID is rejected.
var mehrfach=s.Abzugsfaelle.SelectMany(a=>a.QuellIds.Concat(a.VorsteuerQuellIds)).GroupBy(q=>q).Where(g=>g.Count()>1).Select(g=>g.Key).ToHashSet();
// Source positions are keyed by Id; for a repeated Id only the first position is used.
var quellen=s.Quellpositionen.GroupBy(q=>q.Id).ToDictionary(g=>g.Key,g=>g.First());
// Accepted cases with their positive expense amount A and input VAT V, filled by validation and
// pruned by the cross-case checks.
var gueltig=new System.Collections.Generic.Dictionary<string,(decimal A,decimal V)>();
var gesehen=new System.Collections.Generic.HashSet<string>();
// Calendar days already granted by an earlier Tagespauschale case in the posting pass.
var tagespauschaleTage=new System.Collections.Generic.HashSet<System.DateTime>();
// Meal-allowance days already used, keyed by meal type and date and shared by all Verpflegung
// cases.
var mehrtagesDoppelt=new System.Collections.Generic.HashSet<(EuerVerpflegungsart Art,System.DateTime Tag)>();
// restTagespauschale counts the daily allowance already granted toward the 1,260 EUR year cap.
// Each rejection below ends this case with continue, so only cases passing every check reach
// gueltig.
decimal restTagespauschale=0m;foreach(var a in s.Abzugsfaelle){a.Abziehbar=null;a.NichtAbziehbar=null;a.Rechenweg="";
 void Abweisen(string text)=>EuerFormular2026.Melde(s,"AbzugOffen",a.Bezeichnung+": "+text,true,a.Id);
 // A repeated Id rejects only the later occurrences; the first one can still be accepted.
 if(!gesehen.Add(a.Id)){Abweisen("Abzugsfall-ID ist mehrfach vorhanden.");continue;}
 if(!System.Enum.IsDefined(a.Art)||!System.Enum.IsDefined(a.Verpflegungsart)){Abweisen("Unbekannte Berechnungsart.");continue;}
 if(!a.VoraussetzungenBestaetigt||!a.NachweiseVorhanden||string.IsNullOrWhiteSpace(a.Begruendung)){Abweisen("Gesetzliche Voraussetzungen, Nachweise und Begründung ausdrücklich bestätigen.");continue;}
 if(a.QuellIds.Concat(a.VorsteuerQuellIds).Any(id=>mehrfach.Contains(id))){Abweisen("Eine Quellposition darf nur einmal ersetzt werden.");continue;}
 if(a.QuellIds.Concat(a.VorsteuerQuellIds).Any(id=>!quellen.ContainsKey(id))){Abweisen("Eine ausgewählte Quellposition existiert nicht.");continue;}
 // A locked source passes only if this deduction may clear the lock, or if the lock is marked
 // resolved with a non-blank explanation.
 if(a.QuellIds.Concat(a.VorsteuerQuellIds).Any(id=>quellen[id].Gesperrt&&!quellen[id].AbzugKannSperreKlaeren&&(!quellen[id].Geklaert||string.IsNullOrWhiteSpace(quellen[id].Klaerung))))
 {Abweisen("Der Quellbefund betrifft mehr als die Abzugsbeschränkung und muss zuerst fachlich geklärt werden.");continue;}
 if(a.QuellIds.Any(id=>quellen[id].SemantischesFeld==EuerFieldKey.DeductibleInputVat)
    ||a.VorsteuerQuellIds.Any(id=>quellen[id].SemantischesFeld!=EuerFieldKey.DeductibleInputVat))
 {Abweisen("Aufwands- und Vorsteuerquellen getrennt auswählen.");continue;}
 if(a.Art==EuerAbzugsart2026.Verpflegung&&a.Verpflegungsart==EuerVerpflegungsart.Arbeitnehmer)
 {Abweisen("Tatsächlich gezahlte Arbeitnehmer-Reisekostenerstattungen dem Personalaufwand (Zeile 31) zuordnen; sie sind keine Unternehmerpauschale und werden hier nicht automatisch berechnet.");continue;}
 // Mehrere (auch betragsgleiche) Belege bleiben getrennte Quellen und werden addiert; nur
 // der ausdrücklich positionsbezogen ausgewählte Aufwand nimmt teil.
 var v=a.QuellIds.Count>0?-a.QuellIds.Sum(id=>quellen[id].Betrag):a.Betrag;
 // Sources store costs as negative amounts, so the sums are negated; VAT sources of -9.50 and
 // -3.80 give w = 13.30. Without selected sources, the manually entered Betrag and Vorsteuer are
 // used.
 var w=a.VorsteuerQuellIds.Count>0?-a.VorsteuerQuellIds.Sum(id=>quellen[id].Betrag):a.Vorsteuer;
 if(v<0m||w<0m||a.Kilometer<0m||a.OepnvKosten<0m){Abweisen("Negative Kosten oder Fahrtangaben benötigen eine begründete manuelle Korrektur im Formular.");continue;}
 // Dates are compared by calendar day against the fiscal year bounds Von and Bis, both inclusive.
 if((a.Datum!=null&&(a.Datum.Value.Date<s.Von||a.Datum.Value.Date>s.Bis))||a.Tage.Any(d=>d.Date<s.Von||d.Date>s.Bis)){Abweisen("Datum liegt außerhalb des Wirtschaftsjahres.");continue;}
 if(a.Tage.Select(d=>d.Date).Distinct().Count()!=a.Tage.Count){Abweisen("Kalendertage sind mehrfach erfasst.");continue;}
 if(a.Art==EuerAbzugsart2026.Geschenk&&(string.IsNullOrWhiteSpace(a.EmpfaengerId)||!a.JahresdatenVollstaendig)){Abweisen("Stabile Empfänger-ID und vollständige Empfängerjahreszusammenrechnung fehlen.");continue;}
 if(a.QuellIds.Count>0&&a.Vorsteuer>0m&&a.VorsteuerQuellIds.Count==0){Abweisen("Bei bestehenden Belegen auch die Vorsteuerquelle auswählen; zusätzliche Vorsteuer würde den vorhandenen Abzug verdoppeln.");continue;}
 if(a.Art==EuerAbzugsart2026.Entfernungspauschale&&(a.Tage.Count==0||!a.JahresdatenVollstaendig)){Abweisen("Fahrttage und vollständiger Jahresvergleich fehlen.");continue;}
 if(a.Art==EuerAbzugsart2026.Geschenk)
 {
  // An ID containing ':K' is grouped into a transaction by the text before its last ':K'. Every
  // nonzero input-VAT source of such a transaction must be in this case's VAT list.
  var vorgaenge=a.QuellIds.Where(id=>id.LastIndexOf(":K",System.StringComparison.Ordinal)>=0).Select(id=>id[..id.LastIndexOf(":K",System.StringComparison.Ordinal)]).ToHashSet();
  if(quellen.Values.Any(q=>q.SemantischesFeld==EuerFieldKey.DeductibleInputVat&&q.Betrag!=0m
     &&q.Id.LastIndexOf(":K",System.StringComparison.Ordinal)>=0
     &&vorgaenge.Contains(q.Id[..q.Id.LastIndexOf(":K",System.StringComparison.Ordinal)])&&!a.VorsteuerQuellIds.Contains(q.Id)))
  {Abweisen("Die zugehörige Vorsteuer des Geschenkbelegs muss vollständig ausgewählt werden; sie darf bei Überschreiten der Freigrenze nicht abgezogen bleiben.");continue;}
 }
 gueltig[a.Id]=(v,w);}
// A gift case stays valid only if every gift case for the same recipient ID was accepted, because
// the 50 EUR limit needs the complete yearly total.
foreach(var a in s.Abzugsfaelle.ToList().Where(a=>a.Art==EuerAbzugsart2026.Geschenk&&gueltig.ContainsKey(a.Id)))
 if(s.Abzugsfaelle.Any(b=>b.Art==EuerAbzugsart2026.Geschenk&&b.EmpfaengerId==a.EmpfaengerId&&!gueltig.ContainsKey(b.Id))){gueltig.Remove(a.Id);EuerFormular2026.Melde(s,"GeschenkjahrOffen","Ein weiterer Geschenkfall desselben Empfängers ist unvollständig.",true,a.Id);}
// Geschenke: Freigrenze 50,00 EUR nach § 4 Abs. 5 Satz 1 Nr. 1 EStG:
// ein überschrittener Gesamtbetrag desselben Empfängers im Wirtschaftsjahr gehört
// insgesamt nicht zu den Betriebsausgaben. Darum wird vor jeder Abziehbarkeitszuordnung
// die Summe aller gültigen Geschenkfälle je Empfänger-ID ermittelt; genau 50 EUR bleiben abziehbar.
var geschenkJahressummen=s.Abzugsfaelle.DistinctBy(a=>a.Id).Where(a=>a.Art==EuerAbzugsart2026.Geschenk&&gueltig.ContainsKey(a.Id))
 .GroupBy(a=>a.EmpfaengerId,System.StringComparer.Ordinal)
 .ToDictionary(g=>g.Key,g=>g.Sum(a=>gueltig[a.Id].A+(a.VorsteuerAbziehbar?0m:gueltig[a.Id].V)),System.StringComparer.Ordinal);
// Doppelte Pendeltage sind fachlich mehrdeutig, da derselbe Kalendertag nicht für zwei
// zugleich berufliche Teilstrecken verschiedener Verkehrsmittel angesetzt werden kann.
var pendelFaelle=s.Abzugsfaelle.DistinctBy(a=>a.Id).Where(a=>a.Art==EuerAbzugsart2026.Entfernungspauschale&&gueltig.ContainsKey(a.Id)).ToList();
// Duplicate days inside one case were rejected earlier, so a date counted twice here belongs to
// two commuting cases; every case touching such a date is removed.
var doppeltePendeltage=pendelFaelle.SelectMany(a=>a.Tage.Select(d=>d.Date)).GroupBy(d=>d).Where(g=>g.Count()>1).Select(g=>g.Key).ToHashSet();
foreach(var a in pendelFaelle.Where(a=>a.Tage.Any(d=>doppeltePendeltage.Contains(d.Date))).ToList())
{gueltig.Remove(a.Id);EuerFormular2026.Melde(s,"PendeltagDoppelt","Pendeltage sind in mehreren Fällen enthalten. Gleichzeitige Teilstrecken verschiedener Verkehrsmittel benötigen eine gesonderte begründete Jahresberechnung; hier nur eindeutige Tage erfassen.",true,a.Id);}
// Recomputed so that the yearly sums below use only the surviving cases.
pendelFaelle=pendelFaelle.Where(a=>gueltig.ContainsKey(a.Id)).ToList();
// Pkw-Pauschale nach § 4 Abs. 5 Satz 1 Nr. 6 Satz 1 EStG: je Entfernungskilometer 0,38 EUR.
var pkwPauschale=pendelFaelle.Where(a=>a.EigenesKfz).Sum(a=>a.Tage.Count*decimal.Floor(a.Kilometer)*0.38m);
// Example: 200 days at 25.7 km count as 200 × 25 × 0.38 = 1,900 EUR. Cases without an own car are
// capped together at 4,500 EUR, while own-car amounts are added uncapped.
var ohneKfz=pendelFaelle.Where(a=>!a.EigenesKfz).Sum(a=>a.Tage.Count*decimal.Floor(a.Kilometer)*0.38m);
var hoechstens4500=pkwPauschale+Math.Min(4500m,ohneKfz);
// When the public-transport costs of all commuting cases exceed this capped flat total, every
// commuting case deducts its actual OepnvKosten instead of the flat rate.
var oepnv=pendelFaelle.Sum(a=>a.OepnvKosten);var pauschaleWeg=oepnv>hoechstens4500;
// Remaining 4,500 EUR room for non-car cases, used up in list order during the posting pass.
var restEntfernungspauschale=4500m;
// Only the first case with a given ID is processed; later duplicates were rejected above.
var verarbeitet=new System.Collections.Generic.HashSet<string>();
foreach(var a in s.Abzugsfaelle)
{if(!gueltig.TryGetValue(a.Id,out var g)||!verarbeitet.Add(a.Id))continue;var a2=g.A;var v2=g.V;
// abzaehlbar adds the VAT to the cost when it cannot be reclaimed. posten buffers this case's
// field amounts and reaches addieren only after the whole case succeeds, so a failing case leaves
// no partial totals.
var abzaehlbar=a2+(a.VorsteuerAbziehbar?0m:v2);var posten=new System.Collections.Generic.Dictionary<string,decimal>();
void P(string feld,decimal wert)=>posten[feld]=EuerFormular2026.Rund(posten.GetValueOrDefault(feld)+wert);
// Reports the case as open and returns false, which is assigned to ok.
bool Offen(string text){EuerFormular2026.Melde(s,"AbzugOffen",a.Bezeichnung+": "+text,true,a.Id);return false;}
bool ok=true;
switch(a.Art){
 // Example: a cost of 100.00 EUR gives 70.00 deductible and 30.00 non-deductible; the second part
 // is the difference, so the two always add up to the cost.
 case EuerAbzugsart2026.Bewirtung:a.Abziehbar=EuerFormular2026.Rund(abzaehlbar*.7m);a.NichtAbziehbar=abzaehlbar-a.Abziehbar;P("E26_064_175",a.Abziehbar.Value);P("E26_064_165",a.NichtAbziehbar.Value);a.Rechenweg=$"Angemessener, nachgewiesener geschäftlicher Aufwand {abzaehlbar:N2} × 70 %; Rest 30 %. Vorsteuer separat (§ 4 Abs. 5 Satz 1 Nr. 2 EStG; Anleitung EÜR 2026 Zeile 64).";break;
 // The recipient total decides for all of that recipient's gifts. Gifts of 30 and 25 EUR total 55
 // EUR, so both become fully non-deductible with their VAT, and v2 is cleared. A total of exactly
 // 50 EUR stays deductible.
 case EuerAbzugsart2026.Geschenk:var geschenkjahr=geschenkJahressummen[a.EmpfaengerId];var inFreimenge=geschenkjahr<=50m;a.Abziehbar=inFreimenge?abzaehlbar:0m;a.NichtAbziehbar=inFreimenge?0m:v2+a2;P("E26_063_174",a.Abziehbar.Value);P("E26_063_164",a.NichtAbziehbar.Value);a.Rechenweg=$"Empfänger {a.EmpfaengerId}, vollständige Jahressumme {geschenkjahr:N2} EUR; Freigrenze 50 EUR (§ 4 Abs. 5 Satz 1 Nr. 1 EStG).";if(!inFreimenge)v2=0;break;
 case EuerAbzugsart2026.Verpflegung:
  if(a.Verpflegungstage.Count==0){ok=Offen("Reisetage fehlen.");break;}
  decimal summe=0m;
  foreach(var t in a.Verpflegungstage)
  {
   // A break inside this loop ends only the day loop; ok is then false, so the case posts nothing.
   // Each date is registered per meal type, so the same date in another case of that type is
   // rejected.
   if(!System.Enum.IsDefined(t.Art)||!t.DreimonatsfristErfuellt||t.Datum.Date<s.Von||t.Datum.Date>s.Bis
    ||!mehrtagesDoppelt.Add((a.Verpflegungsart,t.Datum.Date)))
   {ok=Offen("Reisetatbestand/Dreimonatsfrist bestätigen; Tage innerhalb des Jahres eindeutig erfassen.");break;}
   if(t.EigenanteilMahlzeiten!=0m||t.EigenanteilFruehstueck<0m||t.EigenanteilMittagessen<0m||t.EigenanteilAbendessen<0m)
   {ok=Offen("Eigenanteile nicht pauschal summieren; je Mahlzeit getrennt und nicht negativ erfassen.");break;}
   // Full 24-hour days earn 28 EUR; every other day type earns 14 EUR.
   decimal satz=t.Art==EuerReisetagArt.Volle24Stunden?28m:14m;
   if(a.Verpflegungsart==EuerVerpflegungsart.Arbeitnehmer)
   {
    // Einzelne Mahlzeiten und Eigenanteile werden getrennt gekürzt.
    decimal eigenanteil=(t.Fruehstueck?Math.Max(0m,5.60m-t.EigenanteilFruehstueck):0m)
     +(t.Mittagessen?Math.Max(0m,11.20m-t.EigenanteilMittagessen):0m)
     +(t.Abendessen?Math.Max(0m,11.20m-t.EigenanteilAbendessen):0m);
    // Each provided meal cuts the rate by 5.60 or 11.20 EUR less its own share, and neither a
    // single cut nor the rate goes below zero. A full day with breakfast and a 2.00 EUR share
    // gives 28 - 3.60 = 24.40.
    satz=Math.Max(0m,satz-eigenanteil);
   }
   summe+=satz;
  }
  // The flat allowance is the deductible amount; the cost actually paid, a2, is recorded as
  // non-deductible and posted to its own field when nonzero.
  if(ok){a.Abziehbar=summe;a.NichtAbziehbar=a2;
   if(a.Verpflegungsart==EuerVerpflegungsart.Arbeitnehmer) P("E26_031_120",summe);else P("E26_065_171",summe);
   if(a2!=0m) P("E26_068_168",a2);
   a.Rechenweg=a.Verpflegungsart==EuerVerpflegungsart.Unternehmer?"Inlands-Unternehmerpauschale 14/28 EUR; keine Mahlzeitenkürzung der Pauschale (BMF 23.12.2014 Rz. 12)."
    : "Arbeitnehmer: 14/28 EUR, Mahlzeitenkürzung 5,60/11,20/11,20 EUR, Eigenanteile einzeln verrechnet; EÜR Personalaufwand.";
  }
  break;
 case EuerAbzugsart2026.Tagespauschale:
  // § 4 Abs. 5 Satz 1 Nr. 6c EStG: je Tag 6 EUR und höchstens 1.260 EUR je Jahr.
  // Tage, die sich mit einem gültigen Arbeitszimmerfall überschneiden, sind ausgeschlossen.
  if(a.Tage.Count==0){ok=Offen("Qualifizierte Kalendertage fehlen.");break;}
  if(a.Tage.Any(d=>tagespauschaleTage.Contains(d.Date))){ok=Offen("Ein Tag ist bereits in einer anderen Tagespauschale enthalten.");break;}
  // A valid home-office case without listed days counts as covering the whole year and blocks
  // every daily allowance.
  if(s.Abzugsfaelle.Any(b=>(b.Art==EuerAbzugsart2026.ArbeitszimmerTatsaechlich||b.Art==EuerAbzugsart2026.ArbeitszimmerJahrespauschale)&&gueltig.ContainsKey(b.Id)&&(b.Tage.Count==0||b.Tage.Any(d=>a.Tage.Any(t=>t.Date==d.Date))))){ok=Offen("Tagespauschale und Arbeitszimmer dürfen nicht denselben Zeitraum abdecken. Nicht überlappende Arbeitszimmertage ausdrücklich erfassen.");break;}
  foreach(var d in a.Tage)tagespauschaleTage.Add(d.Date);
  // The cap is shared across cases in list order: a first case with 150 days gives 900 EUR, and a
  // later case with 100 days gets min(600, 360) = 360 EUR.
  a.Abziehbar=Math.Min(a.Tage.Count*6m,Math.Max(0m,1260m-restTagespauschale));restTagespauschale+=a.Abziehbar.Value;a.NichtAbziehbar=0m;P("E26_067_163",a.Abziehbar.Value);a.Rechenweg=$"Qualifizierte Tage × 6 EUR, insgesamt höchstens 1.260 EUR. Keine doppelte Haushaltsführung oder Arbeitszimmerabzüge für dieselben Tage (§ 4 Abs. 5 Satz 1 Nr. 6c EStG).";break;
 case EuerAbzugsart2026.ArbeitszimmerTatsaechlich:case EuerAbzugsart2026.ArbeitszimmerJahrespauschale:
  // Counts cases of either home-office type, accepted or not, so two such cases both get rejected.
  if(s.Abzugsfaelle.Count(b=>b.Art==EuerAbzugsart2026.ArbeitszimmerTatsaechlich||b.Art==EuerAbzugsart2026.ArbeitszimmerJahrespauschale)>1)
  {ok=Offen("Nur einen zusammengefassten Arbeitszimmerfall je Jahr verwenden; Wahlrecht nicht doppelt ansetzen.");break;}
  var volleMonate=a.VolleMonateOhneMittelpunkt;
  // § 4 Abs. 5 Satz 1 Nr. 6b Satz 3 EStG: volle Kalendermonate ohne Mittelpunkt kürzen.
  if(volleMonate<0||volleMonate>12){ok=Offen("Volle Monate ohne Tätigkeitsmittelpunkt müssen zwischen 0 und 12 liegen.");break;}
  bool jahrespauschale=a.Art==EuerAbzugsart2026.ArbeitszimmerJahrespauschale;
  // Example: the yearly flat rate with 3 full months off gives 1,260 - 315 = 945 EUR deductible,
  // and the actual cost becomes non-deductible.
  a.Abziehbar=jahrespauschale?1260m-a.VolleMonateOhneMittelpunkt*105m:abzaehlbar;a.NichtAbziehbar=jahrespauschale?abzaehlbar:0m;P("E26_066_172",a.Abziehbar.Value);P("E26_066_162",a.NichtAbziehbar.Value);a.Rechenweg=jahrespauschale?"1.260 EUR abzüglich 105 EUR je vollem Monat ohne Tätigkeitsmittelpunkt; tatsächliche Kosten nicht abziehbar." :"Nachgewiesene tatsächliche Kosten des Arbeitszimmers als Mittelpunkt der gesamten Tätigkeit; einschließlich AfA/Zinsen (§ 4 Abs. 5 Satz 1 Nr. 6b EStG).";break;
 // Example: 1,234.9 km are floored to 1,234 and give 370.20 EUR; the actual expense a2 is kept as
 // non-deductible but is not posted.
 case EuerAbzugsart2026.PrivatPkwPauschale:
  // Anleitung EÜR 2026 Zeile 72: berufliche Fahrten mit privatem Pkw je voller
  // gefahrener Kilometer. Arbeitswege bleiben ausgeschlossen.
  a.Abziehbar=EuerFormular2026.Rund(decimal.Floor(a.Kilometer)*0.30m);a.NichtAbziehbar=a2;P("E26_072_147",a.Abziehbar.Value);a.Rechenweg="Berufliche Fahrten mit privatem Pkw: volle gefahrene Kilometer × 0,30 EUR; Arbeitswege ausgeschlossen (Anleitung EÜR 2026 Zeile 72). Den abziehbaren Betrag als Nutzungseinlage in EÜR 108 abgleichen; bereits enthaltene Beträge nicht nochmals hinzufügen.";break;
 case EuerAbzugsart2026.PrivatPkwTatsaechlich:
  // Arbeitswege nach § 4 Abs. 5 Satz 1 Nr. 6 EStG nicht absetzbar.
  a.Abziehbar=abzaehlbar;a.NichtAbziehbar=0m;P("E26_072_147",a.Abziehbar.Value);a.Rechenweg="Nachgewiesene anteilige tatsächliche Kosten eines privaten Kfz, ohne Arbeitswege (Anleitung EÜR 2026 Zeile 72). Den abziehbaren Betrag als Nutzungseinlage in EÜR 108 abgleichen; bereits enthaltene Beträge nicht nochmals hinzufügen.";break;
 case EuerAbzugsart2026.Entfernungspauschale:
  if(a.Tage.Count==0||!a.JahresdatenVollstaendig){ok=Offen("Fahrttage und vollständige Jahresdaten für die Entfernungspauschale fehlen.");break;}
  if(pauschaleWeg) {a.Abziehbar=a.OepnvKosten;a.NichtAbziehbar=0m;P("E26_071_146",a.Abziehbar.Value);}
  else {
   var basis=a.Tage.Count*decimal.Floor(a.Kilometer)*0.38m;
   // Nicht-Pkw-Anteil an 4.500 anrechnen, damit die Jahresgesamtsumme nicht doppelt entsteht.
   a.Abziehbar=a.EigenesKfz?basis:Math.Min(basis,restEntfernungspauschale);
   if(!a.EigenesKfz)restEntfernungspauschale-=a.Abziehbar.Value;
   a.NichtAbziehbar=a2;if(a2!=0m){P("E26_071_146",a2);P("E26_073_142",a2);}P("E26_074_176",a.Abziehbar.Value);
  }
  a.Rechenweg=$"Jahresvergleich: Pkw-Pauschale {pkwPauschale:N2} + begrenzter Nicht-Pkw-Anteil {Math.Min(4500m,ohneKfz):N2} gegen ÖPNV {oepnv:N2}; 0,38 EUR je vollem Entfernungskilometer ab dem ersten Kilometer (2026).";break;
 case EuerAbzugsart2026.NichtAbziehbar:a.Abziehbar=0m;a.NichtAbziehbar=abzaehlbar;P("E26_068_168",abzaehlbar);a.Rechenweg="Ausdrücklich nicht abziehbarer Aufwand; steuerliche Behandlung der Vorsteuer gesondert erfasst.";break;}
// A case that fails inside the switch gets null amounts and contributes no fields, source IDs or
// VAT.
if(!ok){a.Abziehbar=null;a.NichtAbziehbar=null;continue;}
foreach(var eintrag in posten)addieren(eintrag.Key,eintrag.Value);
foreach(var id in a.QuellIds.Concat(a.VorsteuerQuellIds))erfasst.Add(id);
// Deductible VAT is posted once per successful case; for over-limit gifts v2 is 0, so nothing is
// added.
if(a.VorsteuerAbziehbar&&v2!=0m)addieren("E26_058_185",v2);}return erfasst;}
}
}
