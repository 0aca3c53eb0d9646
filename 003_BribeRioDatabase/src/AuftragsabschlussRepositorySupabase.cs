/*
 * Stores and reads order-completion snapshots (Auftragsabschluss) in Supabase, always scoped to
 * the firm active on the shared DatabaseSupabase. Lists and writes go through the Postgres
 * functions auftragsabschluss_liste, auftragsabschluss_freigeben and
 * auftragsabschluss_status_setzen, whose JSON result is deserialized into the private row classes.
 * Single reads go through table queries. Every write returns the affected header row, which
 * LoadSnapshotAsync then reloads together with its work-time and material rows. Each path sends
 * the firm id as a parameter or filter and also rejects any returned row that carries a different
 * firma_id. The evaluation methods page through the list 500 rows at a time and join work-time
 * rows to their headers in memory.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BribeRio.SharedModels.Auftragsabschluss;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.Linq.Expressions;

namespace BribeRio.Database;

/// <summary>
/// The only state is the injected database; the active firm is read anew on every call, so changing
/// the firm on DatabaseSupabase affects the next call made here.
/// </summary>
public sealed class AuftragsabschlussRepositorySupabase : IAuftragsabschlussRepository
{
    /// <summary>
    /// Supplies both the Postgrest client used for every query and the FirmenModel that FirmaId
    /// reads.
    /// </summary>
    private readonly DatabaseSupabase _db;
    public AuftragsabschlussRepositorySupabase(DatabaseSupabase db) => _db = db ?? throw new ArgumentNullException(nameof(db));
    /// <summary>
    /// Filter values are sent as plain RPC parameters: nullable enums become their int value or
    /// null, the search text is trimmed with null sent as an empty string, and offset and limit are
    /// passed unchanged. The rows come back in whatever order the database function returns them.
    /// </summary>
    public async Task<IReadOnlyList<AuftragsabschlussListeEintrag>> GetListeAsync(AuftragsabschlussFilter filter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Validieren();
        ct.ThrowIfCancellationRequested();
        // The firm is read once, so the value sent to the database and the value checked against
        // the result stay the same even if the active firm changes during the await.
        var firma = FirmaId;
        var response = await _db.Client.Rpc("auftragsabschluss_liste", new Dictionary<string,object?>
        {
            ["p_firma_id"]=firma,["p_status"]=filter.Status is null?null:(int)filter.Status.Value,
            ["p_abrechnungsstatus"]=filter.Abrechnungsstatus is null?null:(int)filter.Abrechnungsstatus.Value,
            ["p_versandstatus"]=filter.Versandstatus is null?null:(int)filter.Versandstatus.Value,
            ["p_von_utc"]=filter.VonUtc is null?null:filter.VonUtc.Value,["p_bis_utc"]=filter.BisUtc is null?null:filter.BisUtc.Value,
            ["p_suchtext"]=filter.Suchtext?.Trim()??"",["p_offset"]=filter.Offset,["p_limit"]=filter.Limit
        });
        // The RPC call does not receive the token, so cancellation is only noticed here after the
        // response has arrived.
        ct.ThrowIfCancellationRequested();
        // A null response or null content is treated as "[]", which makes an empty list rather
        // than an error. The snake_case settings map names such as firma_id to FirmaId.
        var rows=JsonConvert.DeserializeObject<List<AuftragsabschlussDbRow>>(response?.Content??"[]",RpcJsonSettings)??[];
        // One row from another firm discards the whole page instead of filtering it out.
        if (rows.Any(x=>x.FirmaId!=firma)) throw new InvalidOperationException("Die Auftragsabschlussliste enthielt einen fremden Mandanten.");
        return rows.Select(MapListe).ToList();
    }
    /// <summary>
    /// Returns the newest stored generation for a repair, or null when none exists for the active
    /// firm. Non-positive ids are rejected before any query runs.
    /// </summary>
    public async Task<AuftragsabschlussSnapshot?> GetAktuellAsync(int reparaturId, CancellationToken ct = default)
    {
        if (reparaturId <= 0) throw new ArgumentOutOfRangeException(nameof(reparaturId));
        var firma = FirmaId;
        ct.ThrowIfCancellationRequested();
        // Sorting by generation and then id, both descending, with limit 1 picks the highest
        // generation; if two rows share a generation, the higher id wins.
        var response = await _db.Client.From<AuftragsabschlussDbRow>()
            .Where(x=>x.FirmaId==firma).Where(x=>x.ReparaturId==reparaturId)
            .Order("generation",Constants.Ordering.Descending)
            .Order("id",Constants.Ordering.Descending).Limit(1).Get();
        ct.ThrowIfCancellationRequested();
        var row=response.Models.FirstOrDefault();
        // The header alone is not enough, so its work times and materials are loaded by a second
        // round of queries.
        return row is null?null:await LoadSnapshotAsync(row,ct);
    }
    /// <summary>
    /// Validates the request, sends the whole snapshot in one RPC call and returns the snapshot as
    /// reloaded from the tables, not the input object. Both hashes must pass PruefeHash before
    /// anything is sent.
    /// </summary>
    public async Task<AuftragsabschlussSnapshot> FreigebenAsync(AuftragsabschlussFreigabe freigabe, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(freigabe);
        // An empty request id or a non-positive repair id fails here, before any network call.
        if (freigabe.RequestId==Guid.Empty||freigabe.ReparaturId<=0) throw new ArgumentException("Abschlussanforderung ist unvollständig.",nameof(freigabe));
        PruefeHash(freigabe.PayloadHash,nameof(freigabe.PayloadHash));PruefeHash(freigabe.QuellenHash,nameof(freigabe.QuellenHash));
        // FirmaId is read only after the argument checks, so invalid input fails with
        // ArgumentException even when no firm is selected.
        var firma=FirmaId;var s=freigabe.Snapshot;
        // The anonymous objects use snake_case member names, so they serialize directly to the
        // JSON keys the database function expects.
        var parameters=new Dictionary<string,object?>
        {
            ["p_firma_id"]=firma,["p_request_id"]=freigabe.RequestId,["p_payload_hash"]=freigabe.PayloadHash,
            ["p_reparatur_id"]=freigabe.ReparaturId,["p_quellen_hash"]=freigabe.QuellenHash,
            ["p_kopf"]=new{
                abrechnungsstatus=(int)s.Abrechnungsstatus,versandstatus=(int)s.Versandstatus,
                auftragsnummer=s.Auftragsnummer,auftragsart=s.Auftragsart,kunde_name=s.KundeName,objekt_name=s.ObjektName,
                arbeitsbericht_id=s.ArbeitsberichtId,mangelbericht_nummer=s.MangelberichtNummer,
                mangelbericht_snapshot=JsonConvert.DeserializeObject(string.IsNullOrWhiteSpace(s.MangelberichtSnapshotJson)?"{}":s.MangelberichtSnapshotJson),
                laufkarte_id=s.LaufkarteId,laufkarten_nummer=s.LaufkartenNummer,durchgefuehrte_arbeiten=s.DurchgefuehrteArbeiten,
                freigegeben_von_name=s.FreigegebenVonName,arbeitsminuten=s.Arbeitsminuten,arbeitskosten=s.Arbeitskosten,
                materialkosten=s.Materialkosten,materialkosten_vollstaendig=s.MaterialkostenVollstaendig
            },
            ["p_arbeitszeiten"]=s.Arbeitszeiten.Select(x=>new{quell_arbeitszeit_id=x.QuellArbeitszeitId,quelltyp=x.Quelltyp,mitarbeiter_id=x.MitarbeiterId,mitarbeiter_name=x.MitarbeiterName,taetigkeit=x.Taetigkeit,start_utc=x.StartUtc,ende_utc=x.EndeUtc,dauer_minuten=x.DauerMinuten,dauer_stunden=x.DauerStunden,abrechenbar=x.Abrechenbar,kostensatz_stunde=x.KostensatzStunde,verrechnungssatz_stunde=x.VerrechnungssatzStunde,arbeitskosten=x.Arbeitskosten}).ToArray(),
            ["p_materialien"]=s.Materialien.Select(x=>new{quell_material_id=x.QuellMaterialId,produkt_id=x.ProduktId,artikelnummer=x.Artikelnummer,bezeichnung=x.Bezeichnung,menge=x.Menge,einheit=x.Einheit,abrechenbar=x.Abrechenbar,ek_preis=x.EkPreis,vk_preis=x.VkPreis}).ToArray(),
            ["p_erstellt_von_mitarbeiter_id"]=freigabe.MitarbeiterId is null?null:freigabe.MitarbeiterId.Value
        };
        ct.ThrowIfCancellationRequested();
        var response=await _db.Client.Rpc("auftragsabschluss_freigeben",parameters);
        ct.ThrowIfCancellationRequested();
        var rows=JsonConvert.DeserializeObject<List<AuftragsabschlussDbRow>>(response?.Content??"[]",RpcJsonSettings)??[];
        // Exactly one header row is required; both zero rows and several rows throw.
        if (rows.Count!=1) throw new InvalidOperationException("Die Abschlussfreigabe lieferte kein eindeutiges Ergebnis.");
        if (rows[0].FirmaId!=firma) throw new InvalidOperationException("Die Abschlussfreigabe lieferte einen fremden Mandanten.");
        // Reloading means the caller gets the ids and values as the database stored them.
        return await LoadSnapshotAsync(rows[0],ct);
    }
    /// <summary>
    /// The three status setters differ only in the dimension name passed to UpdateStatusAsync.
    /// </summary>
    public Task<AuftragsabschlussSnapshot> SetzeAbrechnungsstatusAsync(AuftragsabschlussStatusaenderung aenderung, CancellationToken ct=default)=>UpdateStatusAsync(aenderung,"abrechnung",ct);
    public Task<AuftragsabschlussSnapshot> SetzeVersandstatusAsync(AuftragsabschlussStatusaenderung aenderung, CancellationToken ct=default)=>UpdateStatusAsync(aenderung,"versand",ct);
    public Task<AuftragsabschlussSnapshot> SetzeAbschlussstatusAsync(AuftragsabschlussStatusaenderung aenderung, CancellationToken ct=default)=>UpdateStatusAsync(aenderung,"abschluss",ct);
    /// <summary>
    /// Shared by the three status setters: it validates the request, calls
    /// auftragsabschluss_status_setzen and reloads the resulting snapshot. StatusWert is sent
    /// unchanged, so its meaning depends on the dimension.
    /// </summary>
    private async Task<AuftragsabschlussSnapshot> UpdateStatusAsync(AuftragsabschlussStatusaenderung aenderung,string dimension,CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(aenderung);
        if (aenderung.RequestId==Guid.Empty||aenderung.AuftragsabschlussId<=0) throw new ArgumentException("Statusanforderung ist unvollständig.",nameof(aenderung));
        // Only the three dimension names used by the public setters are accepted.
        if (dimension is not ("abrechnung"or"versand"or"abschluss")) throw new ArgumentOutOfRangeException(nameof(dimension));
        // Unlike FreigebenAsync, only the payload hash is checked here.
        PruefeHash(aenderung.PayloadHash,nameof(aenderung.PayloadHash));var firma=FirmaId;ct.ThrowIfCancellationRequested();
        var response=await _db.Client.Rpc("auftragsabschluss_status_setzen",new Dictionary<string,object?>{
            ["p_firma_id"]=firma,["p_request_id"]=aenderung.RequestId,["p_payload_hash"]=aenderung.PayloadHash,
            ["p_auftragsabschluss_id"]=aenderung.AuftragsabschlussId,["p_dimension"]=dimension,["p_status_wert"]=aenderung.StatusWert,
            ["p_mitarbeiter_id"]=aenderung.MitarbeiterId is null?null:aenderung.MitarbeiterId.Value,["p_bearbeiter_name"]=aenderung.BearbeiterName?.Trim()??""});
        ct.ThrowIfCancellationRequested();
        var rows=JsonConvert.DeserializeObject<List<AuftragsabschlussDbRow>>(response?.Content??"[]",RpcJsonSettings)??[];
        // An empty result gives null and throws this message. More than one row makes
        // SingleOrDefault throw its own InvalidOperationException.
        var row=rows.SingleOrDefault()??throw new InvalidOperationException("Der Auftragsabschluss fehlt oder gehört zu einer anderen Firma.");
        // The firm check is repeated in LoadSnapshotAsync; here it fails before any further query.
        if (row.FirmaId!=firma) throw new InvalidOperationException("Statusänderung lieferte einen fremden Mandanten.");
        return await LoadSnapshotAsync(row,ct);
    }
    /// <summary>
    /// Collects every list row within the date bounds, then keeps only those with status
    /// Freigegeben or later. The comparison relies on the numeric order of the enum values.
    /// </summary>
    public async Task<IReadOnlyList<AuftragsabschlussAuswertungZeile>> GetAuswertungAsync(AuftragsabschlussAuswertungFilter filter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        var firma=FirmaId;var rows=new List<AuftragsabschlussListeEintrag>();var offset=0;
        while(true){
            // Only the date bounds are copied into the list filter, and each page is requested
            // with limit 500.
            var page=await GetListeAsync(new AuftragsabschlussFilter{VonUtc=filter.VonUtc,BisUtc=filter.BisUtc,Offset=offset,Limit=500},ct);
            // A page shorter than 500 ends the loop. Example: 1200 rows are fetched at offsets 0,
            // 500 and 1000, and the third page of 200 stops it. With exactly 1000 rows, one more
            // request returns 0 rows and ends the loop.
            rows.AddRange(page);if(page.Count<500)break;offset+=500;
        }
        // GetListeAsync has already rejected foreign rows, so the firm condition here keeps the
        // same rows and adds a second check.
        return rows.Where(x=>x.FirmaId==firma&&x.Status>=AuftragsabschlussStatus.Freigegeben).Select(x=>new AuftragsabschlussAuswertungZeile{AuftragsabschlussId=x.Id,FirmaId=x.FirmaId,ReparaturId=x.ReparaturId,Generation=x.Generation,Auftragsart=x.Auftragsart,ObjektName=x.ObjektName,FreigegebenAmUtc=x.FreigegebenAmUtc,Arbeitsminuten=x.Arbeitsminuten,Arbeitskosten=x.Arbeitskosten,Materialkosten=x.Materialkosten,MaterialkostenVollstaendig=x.MaterialkostenVollstaendig}).ToList();
    }
    /// <summary>
    /// Produces one row per stored work-time entry of the released completions in the period. Each
    /// row combines header fields with the entry's employee, activity, duration and costs.
    /// Filtering by employee happens in memory after loading.
    /// </summary>
    public async Task<IReadOnlyList<AuftragsabschlussArbeitszeitAuswertungZeile>> GetArbeitszeitAuswertungAsync(AuftragsabschlussAuswertungFilter filter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        var firma=FirmaId;
        var abschluesse=await GetAuswertungAsync(filter,ct);
        // Returning early also avoids sending an In filter with an empty id list.
        if(abschluesse.Count==0)return Array.Empty<AuftragsabschlussArbeitszeitAuswertungZeile>();
        // Keyed by completion id so each work-time row can find its header at the lookup below.
        var kopfById=abschluesse.ToDictionary(x=>x.AuftragsabschlussId);
        // The ids are boxed to object because the In filter takes a list of objects.
        var ids=abschluesse.Select(x=>(object)x.AuftragsabschlussId).ToList();
        var models=new List<AuftragsabschlussArbeitszeitDbRow>();var offset=0;
        while(true){
            var response=await _db.Client.From<AuftragsabschlussArbeitszeitDbRow>()
                .Where(x=>x.FirmaId==firma).Filter("auftragsabschluss_id",Constants.Operator.In,ids)
                .Order("auftragsabschluss_id",Constants.Ordering.Ascending)
                .Order("id",Constants.Ordering.Ascending).Range(offset,offset+499).Get();
            ct.ThrowIfCancellationRequested();
            // Same stop rule as in GetAuswertungAsync: the first page with fewer than 500 rows
            // ends the loop.
            models.AddRange(response.Models);if(response.Models.Count<500)break;offset+=500;
        }
        if(models.Any(x=>x.FirmaId!=firma))
            throw new InvalidOperationException("Die Arbeitszeitauswertung enthielt einen fremden Mandanten.");
        // With no employee filter every entry is kept. With a filter, entries whose MitarbeiterId
        // is null are dropped, because a null int? never equals a value.
        return models.Where(x=>filter.MitarbeiterId is null||x.MitarbeiterId==filter.MitarbeiterId).Select(x=>{
            // Every loaded row matched the In filter on these ids, so the lookup finds its header.
            var a=kopfById[x.AuftragsabschlussId];
            return new AuftragsabschlussArbeitszeitAuswertungZeile{
                AuftragsabschlussId=a.AuftragsabschlussId,FirmaId=a.FirmaId,ReparaturId=a.ReparaturId,
                Generation=a.Generation,Auftragsart=a.Auftragsart,ObjektName=a.ObjektName,
                FreigegebenAmUtc=a.FreigegebenAmUtc,MitarbeiterId=x.MitarbeiterId,
                MitarbeiterName=x.MitarbeiterName,Taetigkeit=x.Taetigkeit,DauerMinuten=x.DauerMinuten,
                Arbeitskosten=x.Arbeitskosten
            };}).ToList();
    }
    /// <summary>
    /// Loads the child rows for one header: work times sorted by start time and then id, materials
    /// by id. The firm is checked on the header before querying and on every child row afterwards.
    /// </summary>
    private async Task<AuftragsabschlussSnapshot> LoadSnapshotAsync(AuftragsabschlussDbRow row, CancellationToken ct)
    {
        var firma=FirmaId;if(row.FirmaId!=firma)throw new InvalidOperationException("Der Auftragsabschluss gehört zu einer anderen Firma.");
        var zeiten=await _db.Client.From<AuftragsabschlussArbeitszeitDbRow>().Where(x=>x.FirmaId==firma).Where(x=>x.AuftragsabschlussId==row.Id).Order("start_utc",Constants.Ordering.Ascending).Order("id",Constants.Ordering.Ascending).Get();
        ct.ThrowIfCancellationRequested();
        var mats=await _db.Client.From<AuftragsabschlussMaterialDbRow>().Where(x=>x.FirmaId==firma).Where(x=>x.AuftragsabschlussId==row.Id).Order("id",Constants.Ordering.Ascending).Get();
        ct.ThrowIfCancellationRequested();
        // A single foreign child row fails the whole snapshot instead of being skipped.
        if(zeiten.Models.Any(x=>x.FirmaId!=firma)||mats.Models.Any(x=>x.FirmaId!=firma))throw new InvalidOperationException("Snapshot enthielt Daten eines fremden Mandanten.");
        return MapSnapshot(row,zeiten.Models,mats.Models);
    }
    /// <summary>
    /// Throws when no firm model is set or its id is zero or negative; otherwise returns the id.
    /// Every public method reads it, so none of them can run without an active firm.
    /// </summary>
    private int FirmaId=>_db.FirmenModel?.Id is > 0 and var id?id:throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
    /// <summary>
    /// Shared by all RPC result parsing so that snake_case JSON keys bind to the PascalCase
    /// properties of the row classes.
    /// </summary>
    private static readonly JsonSerializerSettings RpcJsonSettings=new(){ContractResolver=new DefaultContractResolver{NamingStrategy=new SnakeCaseNamingStrategy()}};
    /// <summary>
    /// Accepts exactly 64 hexadecimal characters in either case. Example: a 63-character value, or
    /// one containing 'g', throws ArgumentException that names the parameter.
    /// </summary>
    private static void PruefeHash(string value,string name){if(value.Length!=64||value.Any(c=>!Uri.IsHexDigit(c)))throw new ArgumentException("Ein SHA-256-Hash mit 64 Hexzeichen ist erforderlich.",name);}
    /// <summary>
    /// The integer status columns are cast to their enums without a range check, so an unknown
    /// database value passes through as an undefined enum number.
    /// </summary>
    private static AuftragsabschlussListeEintrag MapListe(AuftragsabschlussDbRow x)=>new(){Id=x.Id,FirmaId=x.FirmaId,ReparaturId=x.ReparaturId,Generation=x.Generation,Status=(AuftragsabschlussStatus)x.Status,Abrechnungsstatus=(AuftragsabschlussAbrechnungsstatus)x.Abrechnungsstatus,Versandstatus=(AuftragsabschlussVersandstatus)x.Versandstatus,Auftragsnummer=x.Auftragsnummer,Auftragsart=x.Auftragsart,KundeName=x.KundeName,ObjektName=x.ObjektName,MangelberichtNummer=x.MangelberichtNummer,LaufkartenNummer=x.LaufkartenNummer,FreigegebenAmUtc=x.FreigegebenAmUtc,Arbeitsminuten=x.Arbeitsminuten,Arbeitskosten=x.Arbeitskosten,Materialkosten=x.Materialkosten,MaterialkostenVollstaendig=x.MaterialkostenVollstaendig};
    /// <summary>
    /// Copies every header column into the shared snapshot model and converts the child rows with
    /// their ToModel methods, keeping the order they were queried in.
    /// </summary>
    private static AuftragsabschlussSnapshot MapSnapshot(AuftragsabschlussDbRow x,IEnumerable<AuftragsabschlussArbeitszeitDbRow> zeiten,IEnumerable<AuftragsabschlussMaterialDbRow> materialien)=>new()
    {Id=x.Id,FirmaId=x.FirmaId,ReparaturId=x.ReparaturId,Generation=x.Generation,Status=(AuftragsabschlussStatus)x.Status,
     Abrechnungsstatus=(AuftragsabschlussAbrechnungsstatus)x.Abrechnungsstatus,Versandstatus=(AuftragsabschlussVersandstatus)x.Versandstatus,
     Auftragsnummer=x.Auftragsnummer,Auftragsart=x.Auftragsart,KundeName=x.KundeName,ObjektName=x.ObjektName,
     ArbeitsberichtId=x.ArbeitsberichtId,MangelberichtNummer=x.MangelberichtNummer,MangelberichtSnapshotJson=x.MangelberichtSnapshotJson,
     LaufkarteId=x.LaufkarteId,LaufkartenNummer=x.LaufkartenNummer,DurchgefuehrteArbeiten=x.DurchgefuehrteArbeiten,
     FreigegebenAmUtc=x.FreigegebenAmUtc,FreigegebenVonMitarbeiterId=x.FreigegebenVonMitarbeiterId,FreigegebenVonName=x.FreigegebenVonName,
     QuellenHash=x.QuellenHash,Arbeitsminuten=x.Arbeitsminuten,Arbeitskosten=x.Arbeitskosten,Materialkosten=x.Materialkosten,
     MaterialkostenVollstaendig=x.MaterialkostenVollstaendig,
     Arbeitszeiten=zeiten.Select(z=>z.ToModel()).ToList(),Materialien=materialien.Select(m=>m.ToModel()).ToList()};
    /// <summary>
    /// Header row of table auftragsabschluesse. The false in PrimaryKey tells Postgrest not to send
    /// id on insert.
    /// </summary>
    [Table("auftragsabschluesse")] private sealed class AuftragsabschlussDbRow:BaseModel
    {
        [PrimaryKey("id",false)] public int Id{get;set;}
        [Column("firma_id")] public int FirmaId{get;set;}
        [Column("reparatur_id")] public int ReparaturId{get;set;}
        [Column("generation")] public int Generation{get;set;}
        [Column("status")] public int Status{get;set;}
        [Column("abrechnungsstatus")] public int Abrechnungsstatus{get;set;}
        [Column("versandstatus")] public int Versandstatus{get;set;}
        [Column("arbeitsbericht_id")] public int? ArbeitsberichtId{get;set;}
        [Column("laufkarte_id")] public int? LaufkarteId{get;set;}
        /// <summary>
        /// Both timestamp columns are non-nullable DateTime here, while the child table's start and
        /// end times are nullable.
        /// </summary>
        [Column("freigegeben_am_utc")] public DateTime FreigegebenAmUtc{get;set;}
        [Column("freigegeben_von_mitarbeiter_id")] public int? FreigegebenVonMitarbeiterId{get;set;}
        [Column("arbeitsminuten")] public int Arbeitsminuten{get;set;}
        [Column("arbeitskosten")] public decimal Arbeitskosten{get;set;}
        /// <summary>
        /// Material costs can be null, unlike labour costs; MaterialkostenVollstaendig travels as a
        /// separate flag.
        /// </summary>
        [Column("materialkosten")] public decimal? Materialkosten{get;set;}
        [Column("materialkosten_vollstaendig")] public bool MaterialkostenVollstaendig{get;set;}
        [Column("geaendert_am_utc")] public DateTime GeaendertAmUtc{get;set;}
        /// <summary>
        /// String columns default to empty strings so the model never holds null when a value is
        /// absent.
        /// </summary>
        [Column("auftragsnummer")] public string Auftragsnummer{get;set;}=""; [Column("auftragsart")] public string Auftragsart{get;set;}=""; [Column("kunde_name")] public string KundeName{get;set;}="";
        [Column("objekt_name")] public string ObjektName{get;set;}=""; [Column("mangelbericht_nummer")] public string MangelberichtNummer{get;set;}="";
        /// <summary>
        /// Defaults to an empty JSON object, matching the "{}" that FreigebenAsync sends for a
        /// blank report.
        /// </summary>
        [Column("mangelbericht_snapshot_json")] public string MangelberichtSnapshotJson{get;set;}="{}"; [Column("laufkarten_nummer")] public string LaufkartenNummer{get;set;}="";
        [Column("durchgefuehrte_arbeiten")] public string DurchgefuehrteArbeiten{get;set;}=""; [Column("freigegeben_von_name")] public string FreigegebenVonName{get;set;}="";
        [Column("quellen_hash")] public string QuellenHash{get;set;}="";
    }
    /// <summary>
    /// One work-time line of a completion. Its FirmaId is checked on every load, and its
    /// AuftragsabschlussId links it to the header.
    /// </summary>
    [Table("auftragsabschluss_arbeitszeiten")] private sealed class AuftragsabschlussArbeitszeitDbRow:BaseModel
    {
        [PrimaryKey("id",false)] public int Id{get;set;}
        [Column("firma_id")] public int FirmaId{get;set;}
        [Column("auftragsabschluss_id")] public int AuftragsabschlussId{get;set;}
        [Column("quell_arbeitszeit_id")] public int QuellArbeitszeitId{get;set;}
        [Column("quelltyp")] public string Quelltyp{get;set;}=""; [Column("mitarbeiter_id")] public int? MitarbeiterId{get;set;}
        [Column("mitarbeiter_name")] public string MitarbeiterName{get;set;}=""; [Column("taetigkeit")] public string Taetigkeit{get;set;}="";
        /// <summary>
        /// Start and end are nullable, so an entry can carry only a duration in minutes and hours.
        /// </summary>
        [Column("start_utc")] public DateTime? StartUtc{get;set;} [Column("ende_utc")] public DateTime? EndeUtc{get;set;}
        [Column("dauer_minuten")] public int DauerMinuten{get;set;} [Column("dauer_stunden")] public decimal DauerStunden{get;set;}
        [Column("abrechenbar")] public bool Abrechenbar{get;set;} [Column("kostensatz_stunde")] public decimal KostensatzStunde{get;set;}
        [Column("verrechnungssatz_stunde")] public decimal VerrechnungssatzStunde{get;set;} [Column("arbeitskosten")] public decimal Arbeitskosten{get;set;}
        /// <summary>
        /// Maps every column except FirmaId and AuftragsabschlussId, which only scope and link the
        /// row.
        /// </summary>
        public AuftragsabschlussArbeitszeitSnapshot ToModel()=>new(){Id=Id,QuellArbeitszeitId=QuellArbeitszeitId,Quelltyp=Quelltyp,MitarbeiterId=MitarbeiterId,MitarbeiterName=MitarbeiterName,Taetigkeit=Taetigkeit,StartUtc=StartUtc,EndeUtc=EndeUtc,DauerMinuten=DauerMinuten,DauerStunden=DauerStunden,Abrechenbar=Abrechenbar,KostensatzStunde=KostensatzStunde,VerrechnungssatzStunde=VerrechnungssatzStunde,Arbeitskosten=Arbeitskosten};
    }
    /// <summary>
    /// One material line of a completion, queried by firm and completion id in the same way as the
    /// work times.
    /// </summary>
    [Table("auftragsabschluss_materialien")] private sealed class AuftragsabschlussMaterialDbRow:BaseModel
    {
        [PrimaryKey("id",false)] public int Id{get;set;} [Column("firma_id")] public int FirmaId{get;set;} [Column("auftragsabschluss_id")] public int AuftragsabschlussId{get;set;}
        [Column("quell_material_id")] public int QuellMaterialId{get;set;} [Column("produkt_id")] public int? ProduktId{get;set;} [Column("artikelnummer")] public string Artikelnummer{get;set;}="";
        [Column("bezeichnung")] public string Bezeichnung{get;set;}="";[Column("menge")] public decimal Menge{get;set;} [Column("einheit")] public string Einheit{get;set;}="";
        /// <summary>
        /// The purchase price can be null while the sales price cannot.
        /// </summary>
        [Column("abrechenbar")] public bool Abrechenbar{get;set;} [Column("ek_preis")] public decimal? EkPreis{get;set;} [Column("vk_preis")] public decimal VkPreis{get;set;}
        /// <summary>
        /// Like the work-time mapping, this leaves out the firm and parent ids.
        /// </summary>
        public AuftragsabschlussMaterialSnapshot ToModel()=>new(){Id=Id,QuellMaterialId=QuellMaterialId,ProduktId=ProduktId,Artikelnummer=Artikelnummer,Bezeichnung=Bezeichnung,Menge=Menge,Einheit=Einheit,Abrechenbar=Abrechenbar,EkPreis=EkPreis,VkPreis=VkPreis};
    }
}
