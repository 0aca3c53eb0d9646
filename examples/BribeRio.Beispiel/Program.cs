// Example: 001 computes a two-line invoice and its VAT case; 003 stores a customer and that invoice through the
// Supabase backend on the PostgreSQL that BRIBERIO_PG names (003_BribeRioDatabase/supabase/schema.sql applied).
using BribeRio.Database;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Tax;

// The context describes a domestic sale to a consumer: firm and delivery country are both DE, the
// customer is not a business, and there is a single product rate of 19.
var steuer = new TaxDecisionService().DecideDetailed(new VatContext
{
    FirmaLandIso2 = "DE", LieferlandIso2 = "DE", KundeIstUnternehmer = false,
    ProduktSteuersaetze = [19.0], TaxPointDate = DateTime.Today
});
Console.WriteLine($"Steuerfall: {steuer.TaxCase} ({steuer.RuleCode}), {steuer.MwStSatz} %");

// The rate from the tax decision is cast from double to decimal and copied into every line, so
// both lines use the same VAT percentage.
var zeilen = new[]
{
    new InvoiceCalculationLine { Beschreibung = "Beratung", Menge = 3m, EinzelpreisNetto = 80m, UmsatzsteuerProzent = (decimal)steuer.MwStSatz },
    new InvoiceCalculationLine { Beschreibung = "Kabel", Menge = 2m, EinzelpreisNetto = 12.5m, RabattProzent = 10m, UmsatzsteuerProzent = (decimal)steuer.MwStSatz },
};
// Each line is computed on its own, and the invoice totals further down are sums of these per-line
// results.
var betraege = zeilen.Select(z => BelegZeilenRechner.Berechne(z, nettoPreise: true)).ToList();
for (var i = 0; i < zeilen.Length; i++)
    Console.WriteLine($"  {zeilen[i].Beschreibung,-10} {zeilen[i].Menge} x {zeilen[i].EinzelpreisNetto:0.00}: netto {betraege[i].Netto:0.00}, USt {betraege[i].Ust:0.00}, brutto {betraege[i].Brutto:0.00}");

var db = new DatabaseSupabase("http://localhost:54321", "anon");
// Signing in must come first, because the next line dereferences FirmenModel and
// CurrentBenutzerFirma with the null-forgiving operator.
await db.SignInAsync("beispiel@briberio.invalid", "beispiel");
Console.WriteLine($"Firma: {db.FirmenModel!.Id} ({db.CurrentBenutzerFirma!.Rolle})");

// The next customer number is fetched for the signed-in firm before the insert. The returned Kunde
// supplies the ID that the invoice and the read-back use.
var kunde = await db.Kunden.AddKundeAsync(new Kunde { Vorname = "Erika", Nachname = "Mustermann", KundenNr = await db.Kunden.GetNextKundenNrAsync(db.FirmenModel.Id) });
// The invoice number is the highest number already assigned for invoices plus one, and Netto, Ust
// and Brutto are the sums over both lines.
var rechnung = await db.Dokumente.AddDokumentAsync(new Dokument
{
    DokumentTyp = DokumentArt.Rechnung.ToString(), DokumentStatus = "Offen", Datum = DateTime.Today, KundeId = kunde.ID,
    Nr = await db.Dokumente.GetHoechsteVergebeneNrAsync(DokumentArt.Rechnung) + 1,
    Netto = betraege.Sum(b => b.Netto), Ust = betraege.Sum(b => b.Ust), Brutto = betraege.Sum(b => b.Brutto),
    UstPercent = (decimal)steuer.MwStSatz,
});

// Both records are read back from the database, so the output shows stored values rather than the
// objects built in memory.
var gelesenerKunde = await db.Kunden.GetKundeByIdAsync(kunde.ID);
var gelesen = (await db.Dokumente.GetDokumentByIdAsync(rechnung.ID))!;
Console.WriteLine($"Kunde {gelesenerKunde.ID}: {gelesenerKunde.Vorname} {gelesenerKunde.Nachname}, Nr. {gelesenerKunde.KundenNr}");
Console.WriteLine($"Rechnung {gelesen.Nr} für Kunde {gelesen.KundeId}: netto {gelesen.Netto:0.00}, USt {gelesen.Ust:0.00}, brutto {gelesen.Brutto:0.00}");
