/*
 * Reads and writes shipping data through the Supabase Postgrest client held by DatabaseSupabase:
 * shipments with their document links, positions, packages and package contents, status history
 * and customs data, plus carriers, services, sender profiles, packaging templates, rules, print
 * settings, tariffs, pickups and preset lists. Many queries filter on the current company's
 * FirmaId, and several inserts stamp that id before writing. Deletes that span tables run
 * child-first, because the code itself removes dependent rows before their parents. Conditional
 * updates for status and labels put their guard into the WHERE clause and report success by
 * whether the server returned a changed row. Preset saves replace the company's whole set with one
 * delete followed by one bulk insert.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Versand;
using Supabase.Postgrest;
using Supabase.Postgrest.Responses;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
	/// <summary>
	/// Supabase-Implementierung des Versand-Repositories. Alle Abfragen sind auf die Firma des
	/// angemeldeten Benutzers (<see cref="DatabaseSupabase.FirmenModel"/>) begrenzt.
	/// </summary>
	public class VersandRepositorySupabase : IVersandRepository, IVersandKernRepository
	{
		/// <summary>
		/// Shared database object that supplies both the Postgrest Client and the current
		/// FirmenModel; every method goes through it, and the company is read again on each access
		/// rather than cached here.
		/// </summary>
		private readonly DatabaseSupabase _db;

		public VersandRepositorySupabase(DatabaseSupabase db)
		{
			// The repository cannot work without a client, so a missing instance fails at
			// construction instead of at the first query.
			_db = db ?? throw new ArgumentNullException(nameof(db));
		}

		/// <summary>
		/// Evaluated on every use, so a company change shows up in the next query. Without a
		/// FirmenModel it yields 0, so filtered reads then match FirmaId 0 and stamped inserts get
		/// FirmaId 0.
		/// </summary>
		private int FirmaId => _db.FirmenModel?.Id ?? 0;

		#region Shipment

		/// <summary>
		/// One request for all shipments of the company, newest ErstelltAm first, wrapped in an
		/// ObservableCollection for binding.
		/// </summary>
		public async Task<ObservableCollection<Shipment>> GetShipmentsAsync()
		{
			var response = await _db.Client
				.From<Shipment>()
				.Where(x => x.FirmaId == FirmaId)
				.Order(x => x.ErstelltAm, Constants.Ordering.Descending)
				.Get();

			return new ObservableCollection<Shipment>(response.Models);
		}

		/// <summary>
		/// Returns null both for an unknown id and for an id that belongs to another company. Other
		/// methods in this class rely on that as an ownership check before they delete or add
		/// related rows.
		/// </summary>
		public async Task<Shipment> GetShipmentByIdAsync(int id)
		{
			var response = await _db.Client
				.From<Shipment>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Get();

			return response.Models.Count > 0 ? response.Models[0] : null;
		}

		/// <summary>
		/// Same company scope and newest-first order as GetShipmentsAsync, narrowed to one status
		/// value.
		/// </summary>
		public async Task<List<Shipment>> GetShipmentsByStatusAsync(int status)
		{
			var response = await _db.Client
				.From<Shipment>()
				.Where(x => x.FirmaId == FirmaId)
				.Where(x => x.Status == status)
				.Order(x => x.ErstelltAm, Constants.Ordering.Descending)
				.Get();

			return response.Models;
		}

		/// <summary>
		/// First step: link rows for the document. This query has no company filter, so the company
		/// scope comes only from the second query.
		/// </summary>
		public async Task<List<Shipment>> GetShipmentsByDokumentIdAsync(int dokumentId)
		{
			var links = await _db.Client
				.From<ShipmentDokument>()
				.Where(x => x.DokumentId == dokumentId)
				.Get();

			// Duplicates collapse here. For example, links pointing to shipments 4, 4 and 9 give
			// the ids {4, 9}.
			var shipmentIds = links.Models.Select(d => d.ShipmentId).Distinct().ToList();
			// With no links the method returns early and skips loading the company's shipments
			// altogether.
			if (shipmentIds.Count == 0)
			{
				return new List<Shipment>();
			}

			// All shipments of the company are loaded and filtered in memory. Ids from the links
			// that belong to another company drop out, so for {4, 9} where only 4 is the
			// company's, the result holds shipment 4 alone.
			var alle = await _db.Client
				.From<Shipment>()
				.Where(x => x.FirmaId == FirmaId)
				.Get();

			return alle.Models.Where(s => shipmentIds.Contains(s.Id)).ToList();
		}

		public async Task<List<Shipment>> GetShipmentsByKundeIdAsync(int kundeId, string kundenNr)
		{
			// Belege des Kunden sammeln (über die FK-Spalte kunde_id), dann die Sendungen, die
			// diese Belege dokumentieren, plus Sendungen, die per Kundennummer referenziert sind.
			var dokus = await _db.Client
				.From<Dokument>()
				.Where(d => d.FirmaID == FirmaId)
				.Where(d => d.KundeId == kundeId)
				.Get();
			// A HashSet keeps the Contains lookups below cheap when the customer has many
			// documents.
			var docIds = dokus.Models.Select(d => d.ID).ToHashSet();

			// Every link row is loaded and then narrowed in memory to the customer's document ids.
			var links = await _db.Client.From<ShipmentDokument>().Get();
			var shipmentIds = links.Models
				.Where(l => docIds.Contains(l.DokumentId))
				.Select(l => l.ShipmentId)
				.ToHashSet();

			var shipments = await _db.Client
				.From<Shipment>()
				.Where(s => s.FirmaId == FirmaId)
				.Get();

			// A shipment qualifies through a document link or through an equal ReferenzKundenNr.
			// An empty or null kundenNr turns the second test off, so shipments with an empty
			// reference do not all match. Results are ordered newest first.
			return shipments.Models
				.Where(s => shipmentIds.Contains(s.Id) || (!string.IsNullOrEmpty(kundenNr) && s.ReferenzKundenNr == kundenNr))
				.OrderByDescending(s => s.ErstelltAm)
				.ToList();
		}

		/// <summary>
		/// Company, creation time and change time are set here, whatever the caller passed. The
		/// returned model is the first row the server sends back, carrying the generated Id.
		/// </summary>
		public async Task<Shipment> AddShipmentAsync(Shipment shipment)
		{
			shipment.FirmaId = FirmaId;
			shipment.ErstelltAm = DateTime.UtcNow;
			shipment.GeaendertAm = DateTime.UtcNow;

			var response = await _db.Client
				.From<Shipment>()
				.Insert(shipment);

			return response.Models[0];
		}

		/// <summary>
		/// Only the change time is touched before the write. Postgrest targets the row by the
		/// model's primary key, and there is no company filter in this statement.
		/// </summary>
		public async Task<Shipment> UpdateShipmentAsync(Shipment shipment)
		{
			shipment.GeaendertAm = DateTime.UtcNow;

			var response = await _db.Client
				.From<Shipment>()
				.Update(shipment);

			return response.Models[0];
		}

		/// <inheritdoc />
		/// UPDATE ... WHERE id AND firma_id AND status = erwartet: zwei gleichzeitige Aktionen
		/// überschreiben den Status sonst gegenseitig.
		public async Task<bool> StatusSetzenWennAsync(int shipmentId, int erwarteterStatus, int neuerStatus, DateTime? versendetAmUtc = null)
		{
			// Id, company and expected status together form the guard. GeaendertAm is rewritten on
			// every successful switch.
			var q = _db.Client
				.From<Shipment>()
				.Where(x => x.Id == shipmentId)
				.Where(x => x.FirmaId == FirmaId)
				.Where(x => x.Status == erwarteterStatus)
				.Set(x => x.Status, neuerStatus)
				.Set(x => x.GeaendertAm, DateTime.UtcNow);

			if (versendetAmUtc.HasValue)
			{
				// SpecifyKind relabels the Kind without converting the time, so the caller must
				// already pass a UTC clock value. VersendetAm stays untouched when no value is
				// given.
				q = q.Set(x => x.VersendetAm, DateTime.SpecifyKind(versendetAmUtc.Value, DateTimeKind.Utc));
			}

			var response = await q.Update();
			// Models leer = Bedingung greift nicht mehr (Fremdbuchung, Doppelklick).
			return response.Models.Count > 0;
		}

		/// <summary>
		/// Deletes the whole shipment tree. Each step is a separate request, so an exception part
		/// way leaves the earlier deletions in place.
		/// </summary>
		public async Task DeleteShipmentAsync(int id)
		{
			var shipment = await GetShipmentByIdAsync(id);

			// An unknown id or another company's shipment ends silently, because
			// GetShipmentByIdAsync filters by company.
			if (shipment == null)
			{
				return;
			}

			// Only the states Entwurf and Offen allow deletion. Any other status throws before
			// anything is removed.
			if (shipment.Status != (int)BribeRio.SharedModels.Enums.ShipmentStatus.Entwurf && shipment.Status != (int)BribeRio.SharedModels.Enums.ShipmentStatus.Offen)
			{
				throw new InvalidOperationException("Nur Sendungen im Status 'Entwurf' oder 'Offen' können gelöscht werden.");
			}

			// Pakete mit gültigem Label lassen sich nicht löschen — gleiche Regel wie
			// DeletePaketAsync, aber vorher prüfen, damit kein Teilstand entsteht.
			var pakete = await GetPaketeAsync(id);
			if (pakete.Any(p => p.HatLabel))
			{
				throw new InvalidOperationException("Die Sendung hat Pakete mit gültigem Label — erst die Labels stornieren, dann löschen.");
			}

			// Package contents go first, then the package itself. DeletePaketAsync reloads the
			// package and checks the label once more, which finds nothing because the loop above
			// has already passed.
			foreach (var paket in pakete)
			{
				// erst die Positionszeilen des Pakets entfernen (kein Cascade)
				var inhalte = await GetPaketPositionenAsync(paket.Id);
				foreach (var inhalt in inhalte)
				{
					await DeletePaketPositionAsync(inhalt.Id);
				}

				await DeletePaketAsync(paket.Id);
			}

			// DeleteShipmentPositionAsync also clears any remaining PaketPosition rows that point
			// at the position, so the foreign key cannot block the delete.
			var positionen = await GetShipmentPositionenAsync(id);
			foreach (var position in positionen)
			{
				await DeleteShipmentPositionAsync(position.Id);
			}

			// Document links are removed one by one by their own Id.
			var dokumente = await GetShipmentDokumenteAsync(id);
			foreach (var dokument in dokumente)
			{
				await DeleteShipmentDokumentAsync(dokument.Id);
			}

			// Zolldaten vor der Sendung löschen, sonst bleibt die Zoll-Zeile verwaist.
			var zolldaten = await GetZolldatenAsync(id);
			if (zolldaten != null)
			{
				await _db.Client
					.From<ShipmentZolldaten>()
					.Where(x => x.Id == zolldaten.Id)
					.Delete();
			}

			// History rows are deleted one request per row, in the timestamp order returned by
			// GetStatusHistorieAsync.
			var historie = await GetStatusHistorieAsync(id);
			foreach (var eintrag in historie)
			{
				await _db.Client
					.From<ShipmentStatusHistorie>()
					.Where(x => x.Id == eintrag.Id)
					.Delete();
			}

			// The shipment row goes last, when no child rows referencing it remain, and the
			// company filter is repeated in this statement.
			await _db.Client
				.From<Shipment>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Delete();
		}

		#endregion

		#region ShipmentDokument

		/// <summary>
		/// A null argument becomes an empty list. Ids of zero or less and duplicates are dropped,
		/// and with nothing left no request is sent.
		/// </summary>
		public async Task<List<ShipmentDokument>> GetShipmentDokumenteByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
		{
			// Keine Tabelle im Speicher holen und in Code aussortieren — die
			// Sendungen der Übersicht stehen fest, also genau die Beleglinks dieser
			// Sendungen abfragen, in Gruppen (IN-Liste), damit keine URL sprengt.
			var result = new List<ShipmentDokument>();
			var ids = shipmentIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
			if (ids.Count == 0)
				return result;

			// Groups of at most 200 ids per request. For example, 450 ids give three requests with
			// 200, 200 and 50 ids. The result keeps the order of the groups and is not sorted.
			foreach (var gruppe in ids.Chunk(200))
			{
				// Each id is boxed to object because the In filter takes a list of values.
				var werte = gruppe.Select(id => (object)id).ToList();
				var response = await _db.Client
					.From<ShipmentDokument>()
					.Filter("shipment_id", Constants.Operator.In, werte)
					.Get();
				result.AddRange(response.Models);
			}

			return result;
		}

		/// <summary>
		/// Links of one shipment, filtered by shipment id only, in whatever order the server
		/// returns them.
		/// </summary>
		public async Task<List<ShipmentDokument>> GetShipmentDokumenteAsync(int shipmentId)
		{
			var response = await _db.Client
				.From<ShipmentDokument>()
				.Where(x => x.ShipmentId == shipmentId)
				.Get();

			return response.Models;
		}

		/// <summary>
		/// Inserts the link unchanged and returns the server row with its Id; no company is stamped
		/// on it.
		/// </summary>
		public async Task<ShipmentDokument> AddShipmentDokumentAsync(ShipmentDokument link)
		{
			var response = await _db.Client
				.From<ShipmentDokument>()
				.Insert(link);

			return response.Models[0];
		}

		public async Task DeleteShipmentDokumentAsync(int id)
		{
			await _db.Client
				.From<ShipmentDokument>()
				.Where(x => x.Id == id)
				.Delete();
		}

		#endregion

		#region ShipmentPosition

		/// <summary>
		/// Positions of one shipment, filtered by shipment id only, in server order.
		/// </summary>
		public async Task<List<ShipmentPosition>> GetShipmentPositionenAsync(int shipmentId)
		{
			var response = await _db.Client
				.From<ShipmentPosition>()
				.Where(x => x.ShipmentId == shipmentId)
				.Get();

			return response.Models;
		}

		/// <summary>
		/// Returns the inserted row as the server sends it back, including its generated Id.
		/// </summary>
		public async Task<ShipmentPosition> AddShipmentPositionAsync(ShipmentPosition position)
		{
			var response = await _db.Client
				.From<ShipmentPosition>()
				.Insert(position);

			return response.Models[0];
		}

		public async Task<ShipmentPosition> UpdateShipmentPositionAsync(ShipmentPosition position)
		{
			var response = await _db.Client
				.From<ShipmentPosition>()
				.Update(position);

			return response.Models[0];
		}

		/// <summary>
		/// Positionseintrag einer Sendung löschen — mitsamt aller Paket-Zuordnungen
		/// (PaketPosition.ShipmentPositionId). Ohne dieses Vorräumen scheitert das
		/// Löschen am Fremdschlüssel, wenn der Eintrag einem Paket zugeordnet ist.
		/// </summary>
		public async Task DeleteShipmentPositionAsync(int id)
		{
			await _db.Client
				.From<PaketPosition>()
				.Where(x => x.ShipmentPositionId == id)
				.Delete();

			await _db.Client
				.From<ShipmentPosition>()
				.Where(x => x.Id == id)
				.Delete();
		}

		#endregion

		#region Paket

		/// <summary>
		/// Same null handling, id cleanup and groups of 200 as the document-link query.
		/// </summary>
		public async Task<List<Paket>> GetPaketeByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
		{
			// Keine Tabelle im Speicher holen und in Code aussortieren —
			// die Sendungen der Übersicht stehen fest, also genau deren Pakete abfragen,
			// in Gruppen (IN-Liste), damit keine URL sprengt.
			var result = new List<Paket>();
			var ids = shipmentIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
			if (ids.Count == 0)
				return result;

			foreach (var gruppe in ids.Chunk(200))
			{
				var werte = gruppe.Select(id => (object)id).ToList();
				var response = await _db.Client
					.From<Paket>()
					.Filter("shipment_id", Constants.Operator.In, werte)
					.Get();
				result.AddRange(response.Models);
			}

			// Rows from several groups are merged into one stable order: by shipment, then
			// PaketNr, with Id breaking ties.
			return result
				.OrderBy(p => p.ShipmentId)
				.ThenBy(p => p.PaketNr)
				.ThenBy(p => p.Id)
				.ToList();
		}

		/// <summary>
		/// Packages of one shipment in ascending PaketNr. DeleteShipmentAsync, GetPaketInhaltAsync
		/// and ErsetzePaketInhaltAsync all build on this list.
		/// </summary>
		public async Task<List<Paket>> GetPaketeAsync(int shipmentId)
		{
			var response = await _db.Client
				.From<Paket>()
				.Where(x => x.ShipmentId == shipmentId)
				.Order(x => x.PaketNr, Constants.Ordering.Ascending)
				.Get();

			return response.Models;
		}

		public async Task<Paket> GetPaketByTrackingAsync(string trackingNummer)
		{
			// Blank input returns null without a request.
			if (string.IsNullOrWhiteSpace(trackingNummer)) return null;
			try
			{
				// Leading and trailing spaces are trimmed, so a scanned " X1 " looks up "X1".
				var t = trackingNummer.Trim();
				var res = await _db.Client.From<Paket>()
					.Where(x => x.TrackingNummer == t)
					.Limit(1)
					.Get();
				// At most one row is fetched; when several packages share the number, the first
				// one the server returns is used.
				return res.Models.FirstOrDefault();
			}
			catch { return null; }
		}

		/// <summary>
		/// Inserts the package as passed and returns the stored row; the shipment id and PaketNr
		/// come from the caller.
		/// </summary>
		public async Task<Paket> AddPaketAsync(Paket paket)
		{
			var response = await _db.Client
				.From<Paket>()
				.Insert(paket);

			return response.Models[0];
		}

		public async Task<Paket> UpdatePaketAsync(Paket paket)
		{
			var response = await _db.Client
				.From<Paket>()
				.Update(paket);

			return response.Models[0];
		}

		/// <inheritdoc />
		/// Nur die Maß- und Maßvorlagenfelder des EINEN Pakets setzen — Where(x => x.Id == ...)
		/// allein, kein FirmaId-, Status- und kein HatLabel-Filter.
		public async Task UpdatePaketMasseAsync(Paket paket)
		{
			var id = paket.Id;
			await _db.Client
				.From<Paket>()
				.Where(x => x.Id == id)
				.Set(x => x.VerpackungsvorlageId, paket.VerpackungsvorlageId)
				.Set(x => x.GewichtKg, paket.GewichtKg)
				.Set(x => x.LaengeCm, paket.LaengeCm)
				.Set(x => x.BreiteCm, paket.BreiteCm)
				.Set(x => x.HoeheCm, paket.HoeheCm)
				.Update();
		}

		/// <inheritdoc />
		/// Schreibschutz in der Anweisung: WHERE Id + OR(tracking_nummer NULL / leer /
		/// label_storniert true); true, wenn eine Zeile geändert wurde.
		public async Task<bool> TrageLabelEinAsync(Paket paket)
		{
			var id = paket.Id;
			// The OR group comes after the Id filter, so both must hold for a row to be written.
			var q = _db.Client
				.From<Paket>()
				.Where(x => x.Id == id)
				// OR(PostgREST-Schreibweise or=(…)) — Überschreiben nur, wenn noch kein gültiges
				// Label hinter der Zeile (tracking_nummer leer ODER ein storniertes Label).
				.Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
				{
					new Supabase.Postgrest.QueryFilter("tracking_nummer", Constants.Operator.Is, "null"),
					new Supabase.Postgrest.QueryFilter("tracking_nummer", Constants.Operator.Equals, ""),
					new Supabase.Postgrest.QueryFilter("label_storniert", Constants.Operator.Equals, "true")
				})
				.Set(x => x.TrackingNummer, paket.TrackingNummer)
				.Set(x => x.TrackingUrl, paket.TrackingUrl)
				.Set(x => x.LabelPdfPfad, paket.LabelPdfPfad)
				.Set(x => x.LabelErstelltAm, paket.LabelErstelltAm)
				.Set(x => x.CarrierReferenz, paket.CarrierReferenz)
				.Set(x => x.Status, paket.Status)
				.Set(x => x.LabelStorniert, false)
				// Storno-Vermerk löschen: sonst behauptet die Spalte bei frischer Tracking-Nummer,
				// ein storniertes Label zu sein.
				.Set(x => x.LabelStorniertAm, null)
				.Set(x => x.LabelStorniertGrund, null);

			// False when the guard let no row through. For example, a package with tracking number
			// "X" and label_storniert false is left unchanged, and the method returns false.
			var response = await q.Update();
			return response.Models.Count > 0;
		}

		/// <summary>
		/// Writes the PDF path only while the row still carries the same tracking number and a
		/// label that is not cancelled. A row that no longer matches is silently skipped, and
		/// nothing is returned.
		/// </summary>
		public async Task SetzeLabelPdfPfadAsync(int paketId, string trackingNummer, string pfad)
		{
			var id = paketId;
			// A null tracking number is turned into "", which compares by equality against an
			// empty string.
			var nummer = trackingNummer ?? "";
			await _db.Client
				.From<Paket>()
				.Where(x => x.Id == id)
				.Where(x => x.TrackingNummer == nummer)
				.Where(x => x.LabelStorniert == false)
				.Set(x => x.LabelPdfPfad, pfad)
				.Update();
		}

		/// <summary>
		/// Checks the label before removing anything, so a refused delete leaves the package and
		/// its contents as they were.
		/// </summary>
		public async Task DeletePaketAsync(int id)
		{
			// Fetch the package first to check if it already has a label
			var paketId = id;
			var response = await _db.Client
				.From<Paket>()
				.Where(x => x.Id == paketId)
				.Get();

			var paket = response.Models.FirstOrDefault();
			// An unknown id ends silently, like DeleteShipmentAsync.
			if (paket == null) return;

			// Block deletion if the package already has a valid label.
			if (paket.HatLabel)
			{
				throw new InvalidOperationException($"Paket {paket.PaketNr} hat ein gültiges Label — erst stornieren, dann löschen.");
			}

			// erst die Positionszeilen des Pakets entfernen (Cascade-Ersatz, wie in
			// DeleteShipmentAsync und DeleteShipmentPositionAsync)
			var inhalte = await GetPaketPositionenAsync(id);
			foreach (var inhalt in inhalte)
			{
				await DeletePaketPositionAsync(inhalt.Id);
			}

			await _db.Client
				.From<Paket>()
				.Where(x => x.Id == id)
				.Delete();
		}

		#endregion

		#region PaketPosition

		/// <summary>
		/// Content rows of one package. There is no company or shipment filter, only the package
		/// id.
		/// </summary>
		public async Task<List<PaketPosition>> GetPaketPositionenAsync(int paketId)
		{
			var response = await _db.Client
				.From<PaketPosition>()
				.Where(x => x.PaketId == paketId)
				.Get();

			return response.Models;
		}

		/// <summary>
		/// Inserts one content row as passed; ErsetzePaketInhaltAsync uses the returned Id.
		/// </summary>
		public async Task<PaketPosition> AddPaketPositionAsync(PaketPosition pos)
		{
			var response = await _db.Client
				.From<PaketPosition>()
				.Insert(pos);

			return response.Models[0];
		}

		public async Task DeletePaketPositionAsync(int id)
		{
			await _db.Client
				.From<PaketPosition>()
				.Where(x => x.Id == id)
				.Delete();
		}

		/// <inheritdoc />
		/// Die Inhaltszeilen aller Pakete der Sendung, ohne HatLabel-Filter.
		public async Task<List<PaketPosition>> GetPaketInhaltAsync(int shipmentId)
		{
			// One request for the packages, then one per package, so a shipment with n packages
			// costs n + 1 requests. Rows come grouped by ascending PaketNr.
			var ergebnis = new List<PaketPosition>();
			var pakete = await GetPaketeAsync(shipmentId);
			foreach (var pak in pakete)
			{
				// GetPaketPositionenAsync filtert nur nach PaketId — die Paketmitgliedschaft reicht.
				var zeilen = await GetPaketPositionenAsync(pak.Id);
				ergebnis.AddRange(zeilen);
			}
			return ergebnis;
		}

		/// <inheritdoc />
		/// Ersetzt die ganze Zuordnung der Sendung: erst prüfen, dann die alten Zeilen löschen
		/// und die neuen anlegen.
		public async Task ErsetzePaketInhaltAsync(int shipmentId, IReadOnlyList<PaketPosition> zuordnung)
		{
			// A null list becomes empty and null entries are dropped. An empty list is allowed and
			// clears all contents of the shipment, provided no package carries a label.
			var zeilen = (zuordnung ?? Array.Empty<PaketPosition>()).Where(z => z != null).ToList();
			var pakete = await GetPaketeAsync(shipmentId);

			// Pakete mit Label sind festgeschrieben — deren Inhalt wird nicht neu zugeordnet.
			var pakete_mit_label = pakete.Where(p => p.HatLabel).Select(p => p.PaketNr).OrderBy(n => n).ToList();
			if (pakete_mit_label.Count > 0)
				throw new InvalidOperationException("Paket " + string.Join(", ", pakete_mit_label) +
					" hat schon ein Label — der gemeldete Inhalt ist damit festgeschrieben. Erst die Labels stornieren, dann den Inhalt neu zuordnen.");

			// Membership sets for validation: every line must name a package and a position of
			// this same shipment.
			var paketIds = pakete.Select(p => p.Id).ToHashSet();
			var positionen = await GetShipmentPositionenAsync(shipmentId);
			var positionIds = positionen.Select(p => p.Id).ToHashSet();
			// Adressierung und Menge prüfen, bevor die alte Zuordnung wegfällt.
			if (zeilen.Any(z => !paketIds.Contains(z.PaketId) || !positionIds.Contains(z.ShipmentPositionId) || !(z.Menge > 0)))
				throw new InvalidOperationException("Die Zuordnung nennt ein Paket oder eine Position, die nicht zu dieser Sendung gehört.");

			// Old content is removed for every package of the shipment, not only for those named
			// in the new mapping.
			foreach (var paket in pakete)
			{
				var inhalte = await GetPaketPositionenAsync(paket.Id);
				foreach (var inhalt in inhalte)
				{
					await DeletePaketPositionAsync(inhalt.Id);
				}
			}

			foreach (var zeile in zeilen)
			{
				zeile.Id = 0;                        // Supabase trägt eine neue Id ein
				var neu = await AddPaketPositionAsync(zeile);
				// The generated Id is written back into the caller's object, so the passed list
				// ends up mirroring the stored rows.
				zeile.Id = neu.Id;
			}
		}

		#endregion

		#region ShipmentStatusHistorie

		/// <summary>
		/// Same null handling, id cleanup and groups of 200 as the other overview queries, with
		/// paging inside each group.
		/// </summary>
		public async Task<List<ShipmentStatusHistorie>> GetStatusHistorieByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
		{
			// Keine Tabelle im Speicher holen und in Code zusammenfassen — die
			// Sendungen der Übersicht stehen fest, also genau deren Einträge abfragen,
			// in Gruppen (IN-Liste), damit keine URL sprengt; je Gruppe seitenweise.
			var result = new List<ShipmentStatusHistorie>();
			var ids = shipmentIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
			if (ids.Count == 0)
				return result;

			foreach (var gruppe in ids.Chunk(200))
			{
				var werte = gruppe.Select(id => (object)id).ToList();
				// Keyset paging: the callback receives the last Id seen and asks for up to 500
				// rows with a higher Id in ascending order. The second argument tells the loader
				// which field is the key.
				var eintraege = await ExportSeitenLader.LadeAlleAsync<ShipmentStatusHistorie>(
					async letzteId =>
					{
						// The loop variable is copied into a local before the query expression
						// captures it.
						var nachId = letzteId;
						var seite = await _db.Client
							.From<ShipmentStatusHistorie>()
							.Filter("shipment_id", Constants.Operator.In, werte)
							.Where(h => h.Id > nachId)
							.Order(h => h.Id, Constants.Ordering.Ascending)
							.Range(0, 499)
							.Get();
						return seite.Models;
					},
					h => h.Id);

				foreach (var eintrag in eintraege)
				{
					result.Add(eintrag);
				}
			}

			// Rows from all groups are put into chronological order, with Id breaking ties between
			// equal timestamps.
			return result
				.OrderBy(h => h.Zeitstempel)
				.ThenBy(h => h.Id)
				.ToList();
		}

		/// <summary>
		/// History of one shipment, oldest first. DeleteShipmentAsync uses it to find the rows it
		/// removes.
		/// </summary>
		public async Task<List<ShipmentStatusHistorie>> GetStatusHistorieAsync(int shipmentId)
		{
			var response = await _db.Client
				.From<ShipmentStatusHistorie>()
				.Where(x => x.ShipmentId == shipmentId)
				.Order(x => x.Zeitstempel, Constants.Ordering.Ascending)
				.Get();

			return response.Models;
		}

		/// <summary>
		/// Zeitstempel einer neuen Ereigniszeile. Nur ein als UTC markierter Zeitpunkt
		/// bleibt erhalten; ein lokaler Zeitpunkt ginge in SpecifyKind verloren (er wäre
		/// nun UTC mit den lokalen Ziffern). Der Aufrufer weiß um seine Ortszeit, dieses
		/// Repository nicht — also neu anlegen.
		/// </summary>
		public static DateTime ZeitstempelFuerNeueZeile(DateTime zeitstempel)
		{
			// A value with Kind Unspecified, such as one built without a Kind, is also replaced by
			// the current UTC time, not only a local one.
			return zeitstempel.Kind == DateTimeKind.Utc ? zeitstempel : DateTime.UtcNow;
		}

		public async Task<ShipmentStatusHistorie> AddStatusHistorieAsync(ShipmentStatusHistorie eintrag)
		{
			// Nur Historie zu einer Sendung der eigenen Firma anlegen.
			if (await GetShipmentByIdAsync(eintrag.ShipmentId) == null)
				throw new InvalidOperationException("Die Sendung gehört nicht zu dieser Firma.");
			// Normalised after the ownership check, just before the insert.
			eintrag.Zeitstempel = ZeitstempelFuerNeueZeile(eintrag.Zeitstempel);

			var response = await _db.Client
				.From<ShipmentStatusHistorie>()
				.Insert(eintrag);

			return response.Models[0];
		}

		/// <summary>
		/// Ids of zero or less return at once, before any request is made.
		/// </summary>
		public async Task DeleteStatusHistorieByShipmentIdAsync(int shipmentId)
		{
			if (shipmentId <= 0)
			{
				return;
			}

			// Nur die Historie einer Sendung der eigenen Firma löschen.
			var shipment = await GetShipmentByIdAsync(shipmentId);
			if (shipment == null)
			{
				return;
			}

			await _db.Client
				.From<ShipmentStatusHistorie>()
				.Where(x => x.ShipmentId == shipmentId)
				.Delete();
		}
		#endregion

		#region ShipmentZolldaten

		/// <summary>
		/// Returns the first customs row of the shipment, or null when there is none.
		/// </summary>
		public async Task<ShipmentZolldaten> GetZolldatenAsync(int shipmentId)
		{
			var response = await _db.Client
				.From<ShipmentZolldaten>()
				.Where(x => x.ShipmentId == shipmentId)
				.Get();

			return response.Models.Count > 0 ? response.Models[0] : null;
		}

		/// <summary>
		/// Reads first to decide between update and insert; the shipment id picks the row.
		/// </summary>
		public async Task<ShipmentZolldaten> UpsertZolldatenAsync(ShipmentZolldaten daten)
		{
			var existing = await GetZolldatenAsync(daten.ShipmentId);

			if (existing != null)
			{
				// The existing Id is copied in so the update hits the stored row instead of a new
				// one.
				daten.Id = existing.Id;
				var response = await _db.Client
					.From<ShipmentZolldaten>()
					.Update(daten);

				return response.Models[0];
			}
			else
			{
				var response = await _db.Client
					.From<ShipmentZolldaten>()
					.Insert(daten);

				return response.Models[0];
			}
		}

		#endregion

		#region Carrier

		/// <summary>
		/// Carriers of the company in ascending name order.
		/// </summary>
		public async Task<List<Carrier>> GetCarriersAsync()
		{
			var response = await _db.Client
				.From<Carrier>()
				.Where(x => x.FirmaId == FirmaId)
				.Order(x => x.Name, Constants.Ordering.Ascending)
				.Get();

			return response.Models;
		}

		/// <summary>
		/// Null for an unknown carrier and for one that belongs to another company.
		/// </summary>
		public async Task<Carrier> GetCarrierByIdAsync(int id)
		{
			var response = await _db.Client
				.From<Carrier>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Get();

			return response.Models.Count > 0 ? response.Models[0] : null;
		}

		/// <summary>
		/// The company is stamped before the insert, whatever the caller set.
		/// </summary>
		public async Task<Carrier> AddCarrierAsync(Carrier carrier)
		{
			carrier.FirmaId = FirmaId;

			var response = await _db.Client
				.From<Carrier>()
				.Insert(carrier);

			return response.Models[0];
		}

		public async Task<Carrier> UpdateCarrierAsync(Carrier carrier)
		{
			var response = await _db.Client
				.From<Carrier>()
				.Update(carrier);

			return response.Models[0];
		}

		public async Task DeleteCarrierAsync(int id)
		{
			await _db.Client
				.From<Carrier>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Delete();
		}

		#endregion

		#region Service

		/// <summary>
		/// Services of one carrier in ascending SortOrder, filtered by carrier id only.
		/// </summary>
		public async Task<List<VersandServiceModel>> GetVersandServicesAsync(int carrierId)
		{
			var response = await _db.Client
				.From<VersandServiceModel>()
				.Where(x => x.CarrierId == carrierId)
				.Order(x => x.SortOrder, Constants.Ordering.Ascending)
				.Get();

			return response.Models;
		}

		public async Task<VersandServiceModel> AddVersandServiceAsync(VersandServiceModel service)
		{
			var response = await _db.Client
				.From<VersandServiceModel>()
				.Insert(service);

			return response.Models[0];
		}

		public async Task<VersandServiceModel> UpdateVersandServiceAsync(VersandServiceModel service)
		{
			var response = await _db.Client
				.From<VersandServiceModel>()
				.Update(service);

			return response.Models[0];
		}

		public async Task DeleteVersandServiceAsync(int id)
		{
			await _db.Client
				.From<VersandServiceModel>()
				.Where(x => x.Id == id)
				.Delete();
		}

		#endregion

		#region Absender

		/// <summary>
		/// Sender profiles of the company, in server order.
		/// </summary>
		public async Task<List<AbsenderProfil>> GetAbsenderProfileAsync()
		{
			var response = await _db.Client
				.From<AbsenderProfil>()
				.Where(x => x.FirmaId == FirmaId)
				.Get();

			return response.Models;
		}

		public async Task<AbsenderProfil> AddAbsenderProfilAsync(AbsenderProfil profil)
		{
			profil.FirmaId = FirmaId;

			var response = await _db.Client
				.From<AbsenderProfil>()
				.Insert(profil);

			return response.Models[0];
		}

		public async Task<AbsenderProfil> UpdateAbsenderProfilAsync(AbsenderProfil profil)
		{
			var response = await _db.Client
				.From<AbsenderProfil>()
				.Update(profil);

			return response.Models[0];
		}

		public async Task DeleteAbsenderProfilAsync(int id)
		{
			await _db.Client
				.From<AbsenderProfil>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Delete();
		}

		#endregion

		#region Verpackungsvorlage

		/// <summary>
		/// Templates of the company in ascending SortOrder.
		/// </summary>
		public async Task<List<Verpackungsvorlage>> GetVerpackungsvorlagenAsync()
		{
			var response = await _db.Client
				.From<Verpackungsvorlage>()
				.Where(x => x.FirmaId == FirmaId)
				.Order(x => x.SortOrder, Constants.Ordering.Ascending)
				.Get();

			return response.Models;
		}

		public async Task<Verpackungsvorlage> AddVerpackungsvorlageAsync(Verpackungsvorlage vorlage)
		{
			vorlage.FirmaId = FirmaId;

			var response = await _db.Client
				.From<Verpackungsvorlage>()
				.Insert(vorlage);

			return response.Models[0];
		}

		public async Task<Verpackungsvorlage> UpdateVerpackungsvorlageAsync(Verpackungsvorlage vorlage)
		{
			var response = await _db.Client
				.From<Verpackungsvorlage>()
				.Update(vorlage);

			return response.Models[0];
		}

		public async Task DeleteVerpackungsvorlageAsync(int id)
		{
			await _db.Client
				.From<Verpackungsvorlage>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Delete();
		}

		/// <summary>
		/// Counts how often each template was used on packages and when its last label was made.
		/// With no usable ids the loop never runs and the result is empty.
		/// </summary>
		public async Task<List<VerpackungsNutzung>> GetVerpackungsNutzungAsync(IReadOnlyCollection<int> vorlageIds)
		{
			// Keine Tabellen im Speicher holen und in Code aussortieren —
			// die Nutzung der sichtbaren Vorlagen steht fest, also genau die verwendeten
			// Pakete der Verpackungsseite holen, in Gruppen (IN-Liste), damit keine URL
			// sprengt.
			var pakete = new List<Paket>();
			var ids = vorlageIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
			foreach (var gruppe in ids.Chunk(200))
			{
				var werte = gruppe.Select(id => (object)id).ToList();
				// Only the three needed columns are selected, so the other fields of these Paket
				// objects keep their default values.
				var response = await _db.Client
					.From<Paket>()
					.Select("id, verpackungsvorlage_id, label_erstellt_am")
					.Filter("verpackungsvorlage_id", Constants.Operator.In, werte)
					.Get();
				pakete.AddRange(response.Models);
			}

			// Grouped per template: the number of packages and the latest LabelErstelltAm. Max
			// skips null dates, so a template with three packages, two of them labelled, reports 3
			// and the later of the two dates. Templates with no package do not appear at all.
			return pakete
				.Where(p => p.VerpackungsvorlageId.HasValue)
				.GroupBy(p => p.VerpackungsvorlageId.Value)
				.Select(g => new VerpackungsNutzung(g.Key, g.Count(), g.Max(p => p.LabelErstelltAm)))
				.ToList();
		}

		#endregion

		#region Versandregeln

		/// <summary>
		/// Rules of the company, lowest Prioritaet value first.
		/// </summary>
		public async Task<List<VersandRegel>> GetVersandRegelnAsync()
		{
			var response = await _db.Client
				.From<VersandRegel>()
				.Where(x => x.FirmaId == FirmaId)
				.Order(x => x.Prioritaet, Constants.Ordering.Ascending)
				.Get();

			return response.Models;
		}

		public async Task<VersandRegel> AddVersandRegelAsync(VersandRegel regel)
		{
			regel.FirmaId = FirmaId;

			var response = await _db.Client
				.From<VersandRegel>()
				.Insert(regel);

			return response.Models[0];
		}

		public async Task<VersandRegel> UpdateVersandRegelAsync(VersandRegel regel)
		{
			var response = await _db.Client
				.From<VersandRegel>()
				.Update(regel);

			return response.Models[0];
		}

		public async Task DeleteVersandRegelAsync(int id)
		{
			await _db.Client
				.From<VersandRegel>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Delete();
		}

		#endregion

		#region DruckEinstellung

		/// <summary>
		/// Print settings of the company in ascending name order.
		/// </summary>
		public async Task<List<DruckEinstellung>> GetDruckEinstellungenAsync()
		{
			var response = await _db.Client
				.From<DruckEinstellung>()
				.Where(x => x.FirmaId == FirmaId)
				.Order(x => x.Name, Constants.Ordering.Ascending)
				.Get();

			return response.Models;
		}

		public async Task<DruckEinstellung> AddDruckEinstellungAsync(DruckEinstellung einstellung)
		{
			einstellung.FirmaId = FirmaId;

			var response = await _db.Client
				.From<DruckEinstellung>()
				.Insert(einstellung);

			return response.Models[0];
		}

		public async Task<DruckEinstellung> UpdateDruckEinstellungAsync(DruckEinstellung einstellung)
		{
			var response = await _db.Client
				.From<DruckEinstellung>()
				.Update(einstellung);

			return response.Models[0];
		}

		public async Task DeleteDruckEinstellungAsync(int id)
		{
			await _db.Client
				.From<DruckEinstellung>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Delete();
		}

		#endregion

		#region CarrierTarifEintrag

		/// <summary>
		/// Tariff entries of one carrier within the company, in ascending SortOrder.
		/// </summary>
		public async Task<List<CarrierTarifEintrag>> GetTarifEintraegeAsync(int carrierId)
		{
			var response = await _db.Client
				.From<CarrierTarifEintrag>()
				.Where(x => x.CarrierId == carrierId)
				.Where(x => x.FirmaId == FirmaId)
				.Order(x => x.SortOrder, Constants.Ordering.Ascending)
				.Get();

			return response.Models;
		}

		public async Task<CarrierTarifEintrag> AddTarifEintragAsync(CarrierTarifEintrag eintrag)
		{
			eintrag.FirmaId = FirmaId;

			var response = await _db.Client
				.From<CarrierTarifEintrag>()
				.Insert(eintrag);

			return response.Models[0];
		}

		/// <summary>
		/// False when the entry is unknown or belongs to another company. Otherwise the loaded row
		/// gets the new price and is written back as a whole, in two requests.
		/// </summary>
		public async Task<bool> UpdateTarifEintragPreisAsync(int id, decimal preis)
		{
			var response = await _db.Client
				.From<CarrierTarifEintrag>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Get();
			if (response.Models.Count == 0)
				return false;
			var eintrag = response.Models[0];
			eintrag.Preis = preis;
			await _db.Client.From<CarrierTarifEintrag>().Update(eintrag);
			return true;
		}

		/// <summary>
		/// Removes every tariff entry of the carrier within the company in one request.
		/// </summary>
		public async Task DeleteTarifEintraegeByCarrierAsync(int carrierId)
		{
			await _db.Client
				.From<CarrierTarifEintrag>()
				.Where(x => x.CarrierId == carrierId)
				.Where(x => x.FirmaId == FirmaId)
				.Delete();
		}

		#endregion

		#region RetourShipment

		public Task<List<RetourShipment>> GetRetourShipmentsAsync(int firmaId)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<RetourShipment> GetRetourShipmentByIdAsync(int id)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<List<RetourShipment>> GetRetourShipmentsByOriginalIdAsync(int originalShipmentId)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<RetourShipment> AddRetourShipmentAsync(RetourShipment retour)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<RetourShipment> UpdateRetourShipmentAsync(RetourShipment retour)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task DeleteRetourShipmentAsync(int id)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<RetourShipment> AddRetourShipmentMitNaechsterNummerAsync(RetourShipment retour, string nummernPraefix)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<bool> RetourLabelReservierenAsync(int id)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<bool> RetourLabelEintragenAsync(int id, string trackingNummer, byte[] labelPdf)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<bool> RetourLabelEintragenAsync(int id, RetourLabelEintrag eintrag)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<bool> RetourLabelFreigebenAsync(int id)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<bool> RetourStatusSetzenWennAsync(int id, RetourStatus neuerStatus, IReadOnlyCollection<RetourStatus> erlaubteVorher)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<bool> RetourWareneingangBuchenAtomarAsync(int id, IReadOnlyList<BribeRio.SharedModels.Lagerbewegung> zeilen, DateTime zeitpunktUtc)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		#endregion

		#region RetourPosition

		public Task<List<RetourPosition>> GetRetourPositionenAsync(int retourShipmentId)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task<RetourPosition> AddRetourPositionAsync(RetourPosition position)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		public Task DeleteRetourPositionAsync(int id)
		{
			throw new NotImplementedException("Retour via Supabase noch nicht implementiert.");
		}

		#endregion

		#region PickupAuftrag

		/// <summary>
		/// Filters by the firmaId argument, not by the current company, newest first.
		/// </summary>
		public async Task<List<PickupAuftrag>> GetPickupAuftraegeAsync(int firmaId)
		{
			var response = await _db.Client
				.From<PickupAuftrag>()
				.Where(x => x.FirmaId == firmaId)
				.Order(x => x.ErstelltAm, Constants.Ordering.Descending)
				.Get();
			return response.Models;
		}

		/// <summary>
		/// Aufträge einer anderen Firma liefern null.
		/// </summary>
		public async Task<PickupAuftrag> GetPickupAuftragByIdAsync(int id)
		{
			var response = await _db.Client
				.From<PickupAuftrag>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Get();
			return response.Models.Count > 0 ? response.Models[0] : null;
		}

		/// <summary>
		/// Abholdatum ist die einzige Datumsspalte ohne Uhrzeit — der Tag wird als UTC-Mitternacht
		/// gespeichert, damit er nicht auf einen Nachbartag fällt.
		/// </summary>
		public async Task<PickupAuftrag> AddPickupAuftragAsync(PickupAuftrag auftrag)
		{
			auftrag.FirmaId = FirmaId;
			auftrag.ErstelltAm = DateTime.UtcNow;
			// The time of day is dropped and the Kind is set to Utc without conversion. For
			// example, a value at 23:30 local keeps its calendar day and becomes 00:00 UTC of that
			// day.
			auftrag.Abholdatum = DateTime.SpecifyKind(auftrag.Abholdatum.Date, DateTimeKind.Utc);

			var response = await _db.Client
				.From<PickupAuftrag>()
				.Insert(auftrag);
			return response.Models[0];
		}

		/// <summary>
		/// The status is trimmed and a null status is stored as an empty string. The pickup date
		/// follows the same midnight-UTC rule as AddPickupAuftragAsync, and a foreign id changes
		/// nothing and does not throw.
		/// </summary>
		public async Task UpdatePickupStatusAsync(int id, string status, DateTime abholdatum)
		{
			// Die eigene Firma ist im Filter als Schicht gegen fremde IDs.
			var auftragId = id;
			var firmaId = FirmaId;
			await _db.Client
				.From<PickupAuftrag>()
				.Where(x => x.Id == auftragId)
				.Where(x => x.FirmaId == firmaId)
				.Set(x => x.Status, (status ?? "").Trim())
				.Set(x => x.Abholdatum, DateTime.SpecifyKind(abholdatum.Date, DateTimeKind.Utc))
				.Set(x => x.GeaendertAm, DateTime.UtcNow)
				.Update();
		}

		/// <summary>
		/// Only the change time is set here; the row is targeted by the model's primary key.
		/// </summary>
		public async Task<PickupAuftrag> UpdatePickupAuftragAsync(PickupAuftrag auftrag)
		{
			auftrag.GeaendertAm = DateTime.UtcNow;
			var response = await _db.Client
				.From<PickupAuftrag>()
				.Update(auftrag);
			return response.Models[0];
		}

		/// <summary>
		/// Die eigene Firma ist im Filter als Schicht gegen fremde IDs.
		/// </summary>
		public async Task DeletePickupAuftragAsync(int id)
		{
			await _db.Client
				.From<PickupAuftrag>()
				.Where(x => x.Id == id)
				.Where(x => x.FirmaId == FirmaId)
				.Delete();
		}

		#endregion

		#region Versandvorlagen (v1.22)

		/// <summary>
		/// In a descending order true comes before false, so the default preset comes first, then
		/// the rest by name.
		/// </summary>
		public async Task<List<ShippingPresetEntity>> GetShippingPresetsAsync()
		{
			var response = await _db.Client
				.From<ShippingPresetEntity>()
				.Where(x => x.FirmaId == FirmaId)
				.Order(x => x.IsDefault, Constants.Ordering.Descending)
				.Order(x => x.Name, Constants.Ordering.Ascending)
				.Get();
			return response.Models;
		}

		/// <summary>
		/// Vorlagen zurückschreiben: alle der Firma ersetzen und genau eine als Standard markieren.
		/// Erstell- und Änderungsdatum werden hier gesetzt.
		/// </summary>
		public async Task SaveShippingPresetsAsync(List<ShippingPresetEntity> presets)
		{
			// A null list is treated as empty, which clears all presets of the company.
			if (presets == null) presets = new List<ShippingPresetEntity>();

			// Genau eine Vorlage trägt am Ende IsDefault — die erste markierte, sonst die erste
			// der Liste.
			if (presets.Count > 0)
			{
				var standardwerte = presets.Where(p => p.IsDefault).ToList();
				var standard = standardwerte.Count == 0 ? presets[0] : standardwerte[0];
				// For example, with presets A, B and C where B and C are marked, only B stays
				// default. If none is marked, A becomes the default.
				foreach (var p in presets)
				{
					// Matched by reference or by a non-empty Id, so a separate object carrying the
					// same Id also counts as the standard.
					p.IsDefault = (p == standard) || (standard.Id != System.Guid.Empty && p.Id == standard.Id);
				}
			}

			// The whole set of the company is deleted before the insert. If the insert then fails,
			// the company is left without presets.
			await _db.Client
				.From<ShippingPresetEntity>()
				.Where(x => x.FirmaId == FirmaId)
				.Delete();

			if (presets.Count == 0)
				return;

			var jetzt = DateTime.UtcNow;
			foreach (var p in presets)
			{
				// Rows without an Id get a new Guid, so every inserted row has a key before the
				// bulk insert.
				if (p.Id == System.Guid.Empty) p.Id = System.Guid.NewGuid();
				p.FirmaId = FirmaId;
				// An existing creation date is kept, while the change date always becomes the same
				// current time for all rows.
				p.Erstelldatum ??= jetzt;
				p.Aenderungsdatum = jetzt;
				p.Name ??= "";
				p.ShippingService ??= "";
			}

			// One bulk insert for the whole list.
			await _db.Client
				.From<ShippingPresetEntity>()
				.Insert(presets);
		}

		#endregion

		#region Skontovorlagen

		/// <summary>
		/// Default first, then by ascending percent and days.
		/// </summary>
		public async Task<List<SkontoPresetEntity>> GetSkontoPresetsAsync()
		{
			var response = await _db.Client
				.From<SkontoPresetEntity>()
				.Where(x => x.FirmaId == FirmaId)
				.Order(x => x.IsDefault, Constants.Ordering.Descending)
				.Order(x => x.Percent, Constants.Ordering.Ascending)
				.Order(x => x.Days, Constants.Ordering.Ascending)
				.Get();
			return response.Models;
		}

		/// <summary>
		/// Skontovorlagen zurückschreiben: alle der Firma ersetzen und genau eine als Standard
		/// markieren; negative Prozente und Tage werden auf 0 gesetzt.
		/// </summary>
		public async Task SaveSkontoPresetsAsync(List<SkontoPresetEntity> presets)
		{
			// Same steps as SaveShippingPresetsAsync: choose a single default, delete the
			// company's set, then bulk-insert the list.
			if (presets == null) presets = new List<SkontoPresetEntity>();

			if (presets.Count > 0)
			{
				var standardwerte = presets.Where(p => p.IsDefault).ToList();
				var standard = standardwerte.Count == 0 ? presets[0] : standardwerte[0];
				foreach (var p in presets)
				{
					p.IsDefault = (p == standard) || (standard.Id != System.Guid.Empty && p.Id == standard.Id);
				}
			}

			await _db.Client
				.From<SkontoPresetEntity>()
				.Where(x => x.FirmaId == FirmaId)
				.Delete();

			if (presets.Count == 0)
				return;

			var jetzt = DateTime.UtcNow;
			foreach (var p in presets)
			{
				if (p.Id == System.Guid.Empty) p.Id = System.Guid.NewGuid();
				p.FirmaId = FirmaId;
				p.Erstelldatum ??= jetzt;
				p.Aenderungsdatum = jetzt;
				p.Name ??= "";
				// Negative values are raised to zero, so a percent of -2 is stored as 0.
				if (p.Percent < 0m) p.Percent = 0m;
				if (p.Days < 0) p.Days = 0;
			}

			await _db.Client
				.From<SkontoPresetEntity>()
				.Insert(presets);
		}

		#endregion

		#region Rabattstaffeln

		/// <summary>
		/// Discount scales of the company in ascending name order.
		/// </summary>
		public async Task<List<RabattStaffelEntity>> GetRabattStaffelnAsync()
		{
			var response = await _db.Client
				.From<RabattStaffelEntity>()
				.Where(x => x.FirmaId == FirmaId)
				.Order(x => x.Name, Constants.Ordering.Ascending)
				.Get();
			return response.Models;
		}

		/// <summary>
		/// Rabattstaffeln zurückschreiben: alle der Firma ersetzen.
		/// </summary>
		public async Task SaveRabattStaffelnAsync(List<RabattStaffelEntity> staffeln)
		{
			// Unlike the other preset saves, no default is chosen here; the list is stored as
			// given after the delete.
			if (staffeln == null) staffeln = new List<RabattStaffelEntity>();

			await _db.Client
				.From<RabattStaffelEntity>()
				.Where(x => x.FirmaId == FirmaId)
				.Delete();

			if (staffeln.Count == 0)
				return;

			var jetzt = DateTime.UtcNow;
			foreach (var s in staffeln)
			{
				if (s.Id == System.Guid.Empty) s.Id = System.Guid.NewGuid();
				s.FirmaId = FirmaId;
				s.Name ??= "";
				s.Einheit ??= "";
				// Missing steps are stored as an empty JSON array instead of null.
				s.StufenJson ??= "[]";
				s.Erstelldatum ??= jetzt;
				s.Aenderungsdatum = jetzt;
			}

			await _db.Client
				.From<RabattStaffelEntity>()
				.Insert(staffeln);
		}

		#endregion
	}
}
