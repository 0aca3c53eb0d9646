/*
 * Reconciles a company's annual VAT form state with its submitted advance VAT returns.
 * VoranmeldungenUebernehmen snapshots the matching returns into stand.Abstimmung, hashes each
 * snapshot and preselects those that parse and don't collide. BerechneVorauszahlungssoll then
 * derives the prepayment target, and ErgaenzeAbstimmung builds the row comparisons; both re-run
 * Lese on every selected snapshot. Each method first removes the notes it owns by code prefix
 * before adding new blocking ones, so repeated calls don't pile up notes.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Tax.UStVa;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels.Tax.UStJahr;
public static class UStJahrAbstimmung2026 {
 /// <summary>
 /// stand.FirmaId must be set before the Select below, because Lese rejects any snapshot whose
 /// FirmaId differs from stand.FirmaId.
 /// </summary>
 public static void VoranmeldungenUebernehmen(UStJahrFormularStand stand,IEnumerable<UStVAModel> meldungen,int firmaId){ArgumentNullException.ThrowIfNull(stand);ArgumentNullException.ThrowIfNull(meldungen);if(firmaId<=0)throw new ArgumentOutOfRangeException(nameof(firmaId));if(stand.FirmaId!=0&&stand.FirmaId!=firmaId)throw new ArgumentException("Der Jahresstand gehört einer anderen Firma.");stand.FirmaId=firmaId;stand.Abstimmung??=new();
  // QuellHash is computed before Lese runs, since Lese compares it against a fresh hash. A
  // snapshot is preselected only if its status is Eingereicht and its stored form state passes
  // every check in Lese.
  stand.Abstimmung.Voranmeldungen=meldungen.Where(m=>m!=null&&m.FirmaId==firmaId&&m.Jahr==stand.Jahr).OrderBy(m=>m.Zeitraum).ThenBy(m=>m.Periode).ThenBy(m=>m.Id).Select(m=>{var q=new UStJahrQuellVoranmeldung{Id=m.Id,FirmaId=m.FirmaId,Jahr=m.Jahr,Periode=m.Periode,Zeitraum=m.Zeitraum,Status=m.Status,SpeicherVersion=m.SpeicherVersion,FormularStandJson=m.FormularStandJson??""};q.QuellHash=Hash(q);q.Einbeziehen=q.Status==UStVAStatus.Eingereicht&&Lese(q,stand,out _)!=null;return q;}).ToList();
  // Both sides of a conflict are deselected, not just the later one. For example, a January
  // monthly return and a Q1 quarterly return overlap on month 1, so neither stays selected and the
  // user must pick one.
  var ausgewaehlt=stand.Abstimmung.Voranmeldungen.Where(q=>q.Einbeziehen).ToList();foreach(var q in ausgewaehlt) if(ausgewaehlt.Any(p=>!ReferenceEquals(q,p)&&(p.Id==q.Id||Monate(p).Intersect(Monate(q)).Any()))) q.Einbeziehen=false;
  // Taking over new sources invalidates earlier confirmations, so the review and difference checks
  // must be confirmed again.
  stand.AngabenGeprueft=false;stand.Abstimmung.Vollstaendig=false;stand.Abstimmung.DifferenzenGeprueft=false;
 }
 /// <summary>
 /// Errors are collected through Fehler, which clears ok, so several problems are reported in one
 /// pass. A result is returned only if no check failed.
 /// </summary>
 public static decimal? BerechneVorauszahlungssoll(UStJahrFormularStand stand){ArgumentNullException.ThrowIfNull(stand);stand.Hinweise.RemoveAll(h=>h.Code.StartsWith("USTJAHR_SOLL",StringComparison.Ordinal)||h.Code.StartsWith("USTJAHR_PERIODEN",StringComparison.Ordinal)||h.Code.StartsWith("USTJAHR_QUELLE",StringComparison.Ordinal));var ab=stand.Abstimmung;if(ab==null){Hinweis(stand,"USTJAHR_SOLL_FEHLT","Die Abstimmungsgrundlage fehlt.");return null;}ab.Vorauszahlungssoll=null;if(!Enum.IsDefined(ab.Sollquelle)){Hinweis(stand,"USTJAHR_SOLL_QUELLE","Unbekannte Quelle des Vorauszahlungssolls.");return null;}bool ok=true;void Fehler(string code,string text){Hinweis(stand,code,text);ok=false;}
  if(!ab.Vollstaendig)Fehler("USTJAHR_SOLL_PRUEFUNG","Das Vorauszahlungssoll und seine vollständige Grundlage müssen ausdrücklich bestätigt werden.");
  // For the manual and prior-assessment sources, the amount is taken as entered and needs a proof
  // text and whole cents. For example, 1234.567 rounds to 1234.57, which differs, so it is
  // rejected. The earlier Vollstaendig check also blocks the result here.
  if(ab.Sollquelle!=UStJahrSollquelle.VoranmeldungenUndSonder){decimal?soll=ab.Sollquelle==UStJahrSollquelle.ManuellBelegt?ab.ManuellesVorauszahlungssoll:ab.BisherigeJahressteuer;if(!soll.HasValue)Fehler("USTJAHR_SOLL_BETRAG","Belegtes Vorauszahlungssoll beziehungsweise bisherige Jahresfestsetzung fehlt; auch Null ausdrücklich eintragen.");if(string.IsNullOrWhiteSpace(ab.Nachweis))Fehler("USTJAHR_SOLL_NACHWEIS","Für das manuelle Soll bzw. die bisherige Jahresfestsetzung ist ein Bescheid-/Übermittlungsnachweis erforderlich. Bankzahlungen allein sind keine Sollgrundlage.");if(soll!=null&&soll!=decimal.Round(soll.Value,2,MidpointRounding.AwayFromZero))Fehler("USTJAHR_SOLL_CENT","Das Vorauszahlungssoll darf höchstens zwei Nachkommastellen enthalten.");ab.Vorauszahlungssoll=ok?soll:null;return ab.Vorauszahlungssoll;}
  // This returns early because ErwarteteMonate builds Enumerable.Range with count
  // LetzterMonat-ErsterMonat+1, which would throw for a reversed range.
  if(ab.ErsterMonat<1||ab.LetzterMonat>12||ab.LetzterMonat<ab.ErsterMonat){Fehler("USTJAHR_PERIODEN_BEREICH","Voranmeldungszeitraum: gültigen ersten und letzten Monat zwischen 1 und 12 angeben.");return null;}
  var erwartet=ErwarteteMonate(stand);if(erwartet.Count!=12&&string.IsNullOrWhiteSpace(ab.Nachweis))Fehler("USTJAHR_PERIODEN_NACHWEIS","Einen verkürzten Voranmeldungszeitraum mit Beginn/Ende der Tätigkeit begründen und mit den Angaben im Jahresformular abgleichen.");
  // The special prepayment must be explicit even when zero. The 999999999999 cap matches the
  // source-amount limit enforced in Lese.
  if(!ab.Sondervorauszahlung.HasValue)Fehler("USTJAHR_SOLL_SONDER","Festgesetzte Sondervorauszahlung gesondert eintragen, auch wenn sie Null ist. Ihre Anrechnung in Kz 39 ersetzt diese Angabe nicht.");else if(ab.Sondervorauszahlung<0||ab.Sondervorauszahlung>999999999999m||ab.Sondervorauszahlung!=decimal.Round(ab.Sondervorauszahlung.Value,2,MidpointRounding.AwayFromZero))Fehler("USTJAHR_SOLL_SONDER","Die festgesetzte Sondervorauszahlung muss ein nicht negativer Centbetrag innerhalb der unterstützten Formulargröße sein.");
  // The result is the sum of row 50 tax over all valid selected returns plus the fixed special
  // prepayment. For example, row 50 totals of 11000 with Sondervorauszahlung 1000 give 12000.
  HashSet<int> monate=new(),quelleIds=new();decimal summe=0,sond=0;int angerechneteQuellen=0;
 // A quarterly return only partly inside a shortened period is accepted when at least one of its
 // months is expected. Each month may be covered only once across all selected returns. Row 49 tax
 // is the special prepayment credited in that return.
 foreach(var q in (ab.Voranmeldungen??new()).Where(q=>q!=null&&q.Einbeziehen)){var s=Lese(q,stand,out string fehler);if(s==null){Fehler("USTJAHR_QUELLE_UNGUELTIG",$"Voranmeldung {q.Id}: {fehler}");continue;}if(!quelleIds.Add(q.Id))Fehler("USTJAHR_PERIODEN_DOPPELT","Ein gespeicherter Voranmeldungsstand wurde mehrfach ausgewählt.");foreach(var m in Monate(q)){if(!erwartet.Contains(m)&&!(q.Zeitraum==UStVAZeitraum.Vierteljaehrlich&&Monate(q).Any(erwartet.Contains)))Fehler("USTJAHR_PERIODEN_AUSSERHALB",$"Voranmeldung {q.Id} liegt außerhalb des bestätigten Voranmeldungszeitraums.");if(!monate.Add(m))Fehler("USTJAHR_PERIODEN_UEBERLAPPUNG",$"Monat {m:00}: Voranmeldungen überschneiden sich. Je Zeitraum nur die wirksame Fassung auswählen, keine Monats- und Quartalsmeldung zugleich.");}summe+=s.Zeilen.Single(z=>z.Zeile==50).Steuer??0;var quelle=s.Zeilen.Single(z=>z.Zeile==49).Steuer??0;sond+=quelle;if(quelle>0)angerechneteQuellen++;}
  var fehlend=erwartet.Except(monate).OrderBy(m=>m).ToArray();if(fehlend.Length!=0)Fehler("USTJAHR_PERIODEN_LUECKE","Es fehlen wirksame Voranmeldungen für Monat(e) "+string.Join(", ",fehlend)+". Falls keine Voranmeldungen abzugeben waren: belegtes manuelles Soll verwenden.");
  // The credit may appear in at most one selected return. A count above one blocks the result even
  // if the total stays within the fixed amount.
  if(angerechneteQuellen>1)Fehler("USTJAHR_SOLL_MEHRFACHANRECHNUNG","Die Sondervorauszahlung wurde in mehreren wirksamen Voranmeldungszeiträumen angerechnet. Nach § 48 Absatz 4 UStDV ist sie im letzten begünstigten Zeitraum zu berücksichtigen. Quellmeldungen und Berichtigungen klären; bei abweichender Festsetzung ein belegtes manuelles Soll verwenden.");
  if(sond<0||(ab.Sondervorauszahlung!=null&&sond>ab.Sondervorauszahlung))Fehler("USTJAHR_SOLL_ANRECHNUNG","Die in den ausgewählten Voranmeldungen angerechnete Sondervorauszahlung übersteigt die bestätigte Festsetzung oder ist negativ. Berichtigungen und Mehrfachanrechnung prüfen.");
 {decimal? res=ok?+(summe+ab.Sondervorauszahlung):null;ab.Vorauszahlungssoll=res;return res;}}
 /// <summary>
 /// Comparisons are rebuilt from scratch on every call. With no Abstimmung, only the old notes are
 /// cleared.
 /// </summary>
 public static void ErgaenzeAbstimmung(UStJahrFormularStand stand){stand.Hinweise.RemoveAll(h=>h.Code.StartsWith("USTJAHR_ABSTIMMUNG",StringComparison.Ordinal));var ab=stand.Abstimmung;if(ab==null)return;ab.Vergleiche=new();var quellen=new List<UStVaFormularStand>();
  // Fields that don't exist or have no amount contribute 0.
  decimal JahresSumme(params string[] ids)=>stand.Felder.Where(f=>ids.Contains(f.Id)).Sum(f=>f.Betrag??0);
  decimal QuellSumme(int zeile,bool basis)=>quellen.Sum(s=>{var zeileDaten=s.Zeilen.Single(z=>z.Zeile==zeile);return (basis?zeileDaten.Bemessungsgrundlage:zeileDaten.Steuer)??0;});
  // Differenz is the annual value minus the advance-return value, so a positive difference means
  // the annual form shows more.
  void Vergleich(string name,decimal jahreswert,decimal voranmeldungswert,string felder,string hinweis="")=>ab.Vergleiche.Add(new UStJahrAbstimmungszeile{Bezeichnung=name,Jahresfelder=felder,Jahreswert=jahreswert,Voranmeldungswert=voranmeldungswert,Differenz=jahreswert-voranmeldungswert,Hinweis=hinweis});
  // Annual row numbers are mapped to field IDs through BasisFeld or SteuerFeld, for example row 24
  // as a basis becomes U26_024_B.
  void VergleichZeilen(string name,int[] jahr,int[] va,bool basis=true,string hinweis=""){var felder=jahr.Select(n=>basis?BasisFeld(n):SteuerFeld(n)).ToArray();Vergleich(name,JahresSumme(felder),va.Sum(n=>QuellSumme(n,basis)),string.Join(", ",felder),hinweis);}
  // Invalid snapshots only produce a note here and are left out of all sums, unlike in
  // BerechneVorauszahlungssoll, where they block the result.
  foreach(var q in(ab.Voranmeldungen??new()).Where(q=>q!=null&&q.Einbeziehen)){var s=Lese(q,stand,out string fehler);if(s!=null)quellen.Add(s);else Hinweis(stand,"USTJAHR_ABSTIMMUNG_QUELLE",$"Voranmeldung {q.Id}: {fehler}");}
  // With no valid source, all row comparisons are skipped and at most the payment comparison below
  // is added.
  if(quellen.Count>0){
   VergleichZeilen("Umsätze zu 19 % einschließlich Wertabgaben/Margen",new[]{24,25,26,37,38},new[]{13},true,"Jahresaufteilung, Reise-/Differenzbesteuerung und jährliche Rundung gesondert prüfen.");VergleichZeilen("Umsätze zu 7 % einschließlich Wertabgaben",new[]{27,28,29},new[]{14});VergleichZeilen("Umsätze zu 0 %",new[]{30,31,32},new[]{15});VergleichZeilen("Andere Steuersätze",new[]{33},new[]{16});
   VergleichZeilen("Steuer andere Steuersätze",new[]{33},new[]{16},false);VergleichZeilen("§ 24 Lieferungen mit USt-IdNr.",new[]{34},new[]{17});VergleichZeilen("Weitere § 24 Umsätze",new[]{35},new[]{18});VergleichZeilen("Steuer § 24",new[]{35},new[]{18},false);
   // In each pair, Item1 is the annual form row and Item2 is the advance-return row, compared on
   // the basis.
   foreach(var p in new[]{(42,19),(43,20),(44,21),(56,24),(57,25),(58,26),(59,27),(60,28),(61,29),(71,30),(72,31),(73,32),(65,33),(76,34),(80,35),(84,51)})VergleichZeilen($"Bemessung Jahreszeile {p.Item1}",new[]{p.Item1},new[]{p.Item2});
   // The same pairing as above, compared on the tax amount instead.
   foreach(var p in new[]{(60,28),(61,29),(71,30),(72,31),(73,32),(86,39),(87,40),(89,41),(90,42),(91,43),(94,52)})VergleichZeilen($"Steuer Jahreszeile {p.Item1}",new[]{p.Item1},new[]{p.Item2},false);
   VergleichZeilen("Steuerfreie Umsätze mit Vorsteuerabzug",new[]{45,50},new[]{22});VergleichZeilen("Steuerfreie Umsätze ohne Vorsteuerabzug",new[]{51,52,53,54},new[]{23});VergleichZeilen("Übrige Umsätze mit Leistungsort Ausland",new[]{78,81},new[]{36});
   VergleichZeilen("Vorsteuer aus Rechnungen / Lager / Dreieck",new[]{85,88,92},new[]{38},false);VergleichZeilen("Nachsteuer und Wechsel der Besteuerungsform",new[]{39,40},new[]{46},false);VergleichZeilen("Andere geschuldete Steuer",new[]{63,66,67,69,119,120},new[]{47},false);
   // The annual side is the row 108 basis field minus the row 108 tax field, compared with the tax
   // of advance-return row 44.
   Vergleich("Vorsteuerberichtigung § 15a (Saldo)",JahresSumme(BasisFeld(108))-JahresSumme(SteuerFeld(108)),QuellSumme(44,false),$"U26_108_B minus U26_108_T","Jährlich zulässige Berichtigungen können von den Voranmeldungen abweichen; Zu- und Rückzahlung bleiben im Jahresformular getrennt.");
   Vergleich("Jahressteuer vor Beförderungsanrechnung",JahresSumme(SteuerFeld(122)),QuellSumme(48,false),"U26_122_T","Vergleich vor Anrechnung der Sondervorauszahlung; Jahreskorrekturen und Rundungsdifferenzen erläutern.");
  }
  // This is added only when both the prepayment target and the annual tax exist. For example,
  // 12500 annual tax against a 12000 target gives a difference of 500.
  if(ab.Vorauszahlungssoll.HasValue)
  if(stand.Jahresumsatzsteuer.HasValue) Vergleich("Abschlusszahlung / Erstattung",stand.Jahresumsatzsteuer.Value,ab.Vorauszahlungssoll.Value,"U26_124_T minus U26_125_T","Vorauszahlungssoll ist die festgesetzte Steuer, unabhängig von Bankzahlungen.");
  // Any nonzero difference, including an ordinary final payment, needs both the checked flag and a
  // written reason before the blocking note disappears.
  if(ab.Vergleiche.Any(v=>v.Differenz!=0)&&(!ab.DifferenzenGeprueft||string.IsNullOrWhiteSpace(ab.DifferenzBegruendung)))Hinweis(stand,"USTJAHR_ABSTIMMUNG_DIFFERENZ","Abweichungen zwischen Jahreserklärung, Voranmeldungen und Vorauszahlungssoll prüfen und begründen. Auch Rundungsdifferenzen sowie eine reguläre Abschlusszahlung/Erstattung sind nachvollziehbar zu bestätigen.");}
 /// <summary>
 /// Validation runs in order: metadata, then hash, then presence of JSON. Any change to the hashed
 /// fields after takeover makes the snapshot unusable.
 /// </summary>
 static UStVaFormularStand? Lese(UStJahrQuellVoranmeldung q,UStJahrFormularStand stand,out string fehler){fehler="";if(q.Id<=0||q.SpeicherVersion<0||q.FirmaId!=stand.FirmaId||q.Jahr!=stand.Jahr||q.Status!=UStVAStatus.Eingereicht){fehler="Firma, Jahr oder Status passt nicht zu einer abgegebenen Voranmeldung.";return null;}if(q.QuellHash!=Hash(q)){fehler="Der gespeicherte Voranmeldungs-Auszug oder seine Metadaten wurden verändert.";return null;}if(string.IsNullOrWhiteSpace(q.FormularStandJson)){fehler="Kein vollständiger Formularstand vorhanden; alte Kopfkennzahlen sind keine verlässliche Grundlage.";return null;}
 // Type names in the JSON are ignored and nesting is capped at 128. After validation the form is
 // recalculated, and the stored basis and tax values must match the recalculated ones exactly.
 // Only the listed exception types become a fehler text; any other exception propagates to the
 // caller.
 try{var s=JsonConvert.DeserializeObject<UStVaFormularStand>(q.FormularStandJson,new JsonSerializerSettings{TypeNameHandling=TypeNameHandling.None,MaxDepth=128})??throw new ArgumentException("Leerer Formularstand.");if(s.Jahr!=q.Jahr||s.Periode!=q.Periode||s.Zeitraum!=q.Zeitraum)throw new ArgumentException("Formularzeitraum stimmt nicht mit dem Datensatz überein.");var probleme=UStVaFormular2026.Pruefen(s,false);if(probleme.Count>0)throw new ArgumentException(string.Join(" ",probleme));if(s.Zeilen.Any(z=>Math.Abs(z.Bemessungsgrundlage??0)>999999999999m||Math.Abs(z.Steuer??0)>999999999999m))throw new ArgumentException("Ein Quellenbetrag überschreitet die unterstützte Formulargröße.");var vorher=s.Zeilen.Select(z=>(z.Bemessungsgrundlage,z.Steuer)).ToArray();UStVaFormular2026.Neuberechnen(s);if(!vorher.SequenceEqual(s.Zeilen.Select(z=>(z.Bemessungsgrundlage,z.Steuer))))throw new ArgumentException("Gespeicherte Voranmeldung enthält veraltete oder nicht korrekt gerundete Rechenwerte; zuerst den Quellstand klären.");return s;}
 catch(Exception ex) when(ex is JsonException or ArgumentException or InvalidOperationException or NullReferenceException or OverflowException){fehler="Formularstand ist nicht auswertbar: "+ex.Message;return null;}}
 /// <summary>
 /// Without valid activity dates, the expected months are simply ErsterMonat..LetzterMonat. Up to
 /// two ddMM intervals from the form are used only if they parse, are ordered and don't overlap,
 /// and the first starts in ErsterMonat and the last ends in LetzterMonat. For example, with
 /// ErsterMonat 2, LetzterMonat 12, and intervals Feb–Apr and Sep–Dec, the expected months are
 /// 2,3,4,9,10,11,12. Any inconsistency falls back to the plain range.
 /// </summary>
 static HashSet<int> ErwarteteMonate(UStJahrFormularStand stand){var ab=stand.Abstimmung!;var basis=Enumerable.Range(ab.ErsterMonat,ab.LetzterMonat-ab.ErsterMonat+1).ToHashSet();var intervalle=new List<(DateTime Begin,DateTime Ende)>();var inhalt=new[]{(19,1),(20,2)};for(int i=0;i<inhalt.Length;i++){var(row,nr)=inhalt[i];var b=stand.Felder.FirstOrDefault(f=>f.Id==$"U26_{row:000}_PERIOD{nr}_START")?.Text??"";var e=stand.Felder.FirstOrDefault(f=>f.Id==$"U26_{row:000}_PERIOD{nr}_END")?.Text??"";if(b.Length==0&&e.Length==0)continue;if(nr==2&&intervalle.Count==0||!UStJahrFormular2026.TryDatum(b,"ddMM",out var beginn)||!UStJahrFormular2026.TryDatum(e,"ddMM",out var ende)||ende<beginn||intervalle.Count>0&&beginn<=intervalle[^1].Ende)return basis;intervalle.Add((beginn,ende));}return intervalle.Count==0||intervalle[0].Begin.Month!=ab.ErsterMonat||intervalle[^1].Ende.Month!=ab.LetzterMonat?basis:intervalle.SelectMany(z=>Enumerable.Range(z.Begin.Month,z.Ende.Month-z.Begin.Month+1)).ToHashSet();}
 /// <summary>
 /// Quarterly period 2 yields months 4, 5 and 6, while any other period is taken as a single month
 /// number.
 /// </summary>
 static IEnumerable<int> Monate(UStJahrQuellVoranmeldung q)=>q.Zeitraum==UStVAZeitraum.Vierteljaehrlich?Enumerable.Range((q.Periode-1)*3+1,3):new[]{q.Periode};
 /// <summary>
 /// QuellHash and Einbeziehen are not hashed, so toggling a selection does not invalidate a
 /// snapshot.
 /// </summary>
 static string Hash(UStJahrQuellVoranmeldung q)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new{q.Id,q.SpeicherVersion,q.FirmaId,q.Jahr,q.Periode,q.Zeitraum,q.Status,q.FormularStandJson}))));
 /// <summary>
 /// Every note created here is blocking.
 /// </summary>
 static void Hinweis(UStJahrFormularStand s,string code,string text)=>s.Hinweise.Add(new UStJahrHinweis{Code=code,Text=text,Sperrend=true});
 /// <summary>
 /// Field IDs use a three-digit row number, for example 108 becomes U26_108_B for the basis and
 /// U26_108_T for the tax.
 /// </summary>
 internal static string BasisFeld(int n)=>$"U26_{n:000}_B";internal static string SteuerFeld(int n)=>$"U26_{n:000}_T";
}
