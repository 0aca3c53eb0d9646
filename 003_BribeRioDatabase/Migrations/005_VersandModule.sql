-- 005: Tabellen des Versandmoduls (SqlVersandRepository): Carrier und ihre Services, Absender,
-- Verpackungen, Regeln, Druckeinstellungen, Sendungen mit Belegen, Positionen, Paketen, Status und
-- Zolldaten, Retouren, Tarife und Abholauftraege. Die Spalten folgen den Modellen; carrier.code
-- liest SqlDokumenteRepository als VersandCarrierCode.
-- Carrier
IF OBJECT_ID(N'dbo.carrier', N'U') IS NULL
    CREATE TABLE dbo.[carrier] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [firma_id] INT NULL,
        [name] NVARCHAR(MAX) NULL,
        [code] NVARCHAR(50) NULL);
GO
-- VersandServiceModel
IF OBJECT_ID(N'dbo.versand_services', N'U') IS NULL
    CREATE TABLE dbo.[versand_services] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [carrier_id] INT NULL,
        [code] NVARCHAR(MAX) NULL,
        [name] NVARCHAR(MAX) NULL,
        [ist_aktiv] BIT NULL,
        [ist_international] BIT NULL,
        [max_gewicht_kg] DECIMAL(18,2) NULL,
        [max_laenge_cm] DECIMAL(18,2) NULL,
        [max_gurtmass_cm] DECIMAL(18,2) NULL,
        [ist_express] BIT NULL,
        [ist_retoure] BIT NULL,
        [sort_order] INT NULL);
GO
-- AbsenderProfil; GetAbsenderProfileAsync ordnet nach ist_standard und name
IF OBJECT_ID(N'dbo.absender_profile', N'U') IS NULL
    CREATE TABLE dbo.[absender_profile] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [firma_id] INT NULL,
        [ist_standard] BIT NULL,
        [name] NVARCHAR(MAX) NULL);
GO
-- Verpackungsvorlage
IF OBJECT_ID(N'dbo.verpackungsvorlagen', N'U') IS NULL
    CREATE TABLE dbo.[verpackungsvorlagen] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [firma_id] INT NULL,
        [name] NVARCHAR(MAX) NULL,
        [laenge_cm] DECIMAL(18,2) NULL,
        [breite_cm] DECIMAL(18,2) NULL,
        [hoehe_cm] DECIMAL(18,2) NULL,
        [leergewicht_kg] DECIMAL(18,2) NULL,
        [max_traglast_kg] DECIMAL(18,2) NULL,
        [ist_aktiv] BIT NULL,
        [sort_order] INT NULL);
GO
-- VersandRegel
IF OBJECT_ID(N'dbo.versand_regeln', N'U') IS NULL
    CREATE TABLE dbo.[versand_regeln] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [firma_id] INT NULL,
        [name] NVARCHAR(MAX) NULL,
        [prioritaet] INT NULL,
        [ist_aktiv] BIT NULL,
        [bedingung_json] NVARCHAR(MAX) NULL,
        [ergebnis_carrier_id] INT NULL,
        [ergebnis_service_id] INT NULL,
        [ergebnis_verpackung_id] INT NULL);
GO
-- DruckEinstellung
IF OBJECT_ID(N'dbo.druck_einstellungen', N'U') IS NULL
    CREATE TABLE dbo.[druck_einstellungen] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [firma_id] INT NULL,
        [name] NVARCHAR(MAX) NULL);
GO
-- Shipment
IF OBJECT_ID(N'dbo.shipments', N'U') IS NULL
    CREATE TABLE dbo.[shipments] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [ablageort] NVARCHAR(MAX) NULL,
        [absender_profil_id] INT NULL,
        [bemerkung_intern] NVARCHAR(MAX) NULL,
        [bemerkung_lager] NVARCHAR(MAX) NULL,
        [carrier_id] INT NULL,
        [dhl_optionen_json] NVARCHAR(MAX) NULL,
        [ebay_order_id] INT NULL,
        [empfaenger_adresszusatz1] NVARCHAR(MAX) NULL,
        [empfaenger_adresszusatz2] NVARCHAR(MAX) NULL,
        [empfaenger_bundesland] NVARCHAR(MAX) NULL,
        [empfaenger_dispatching_info] NVARCHAR(MAX) NULL,
        [empfaenger_email] NVARCHAR(MAX) NULL,
        [empfaenger_filial_nr] NVARCHAR(MAX) NULL,
        [empfaenger_firma] NVARCHAR(MAX) NULL,
        [empfaenger_land_code] NVARCHAR(MAX) NULL,
        [empfaenger_name] NVARCHAR(MAX) NULL,
        [empfaenger_name3] NVARCHAR(MAX) NULL,
        [empfaenger_ort] NVARCHAR(MAX) NULL,
        [empfaenger_packstation_nr] NVARCHAR(MAX) NULL,
        [empfaenger_plz] NVARCHAR(MAX) NULL,
        [empfaenger_postnummer] NVARCHAR(MAX) NULL,
        [empfaenger_strasse] NVARCHAR(MAX) NULL,
        [empfaenger_telefon] NVARCHAR(MAX) NULL,
        [empfaenger_typ_code] NVARCHAR(MAX) NULL,
        [erstellt_am] DATETIME2 NULL,
        [erstellt_von] NVARCHAR(MAX) NULL,
        [firma_id] INT NULL,
        [geaendert_am] DATETIME2 NULL,
        [gesamtgewicht_kg] DECIMAL(18,2) NULL,
        [ident_check_aktiv] BIT NULL,
        [ident_check_geburtsdatum] DATETIME2 NULL,
        [ident_check_mindestalter] INT NULL,
        [ident_check_nachname] NVARCHAR(MAX) NULL,
        [ident_check_vorname] NVARCHAR(MAX) NULL,
        [ist_blindversand] BIT NULL,
        [ist_express] BIT NULL,
        [kostenstelle] NVARCHAR(MAX) NULL,
        [lagerort_id] INT NULL,
        [nachnahme_betrag] DECIMAL(18,2) NULL,
        [nachnahme_verwendungszweck1] NVARCHAR(MAX) NULL,
        [nachnahme_verwendungszweck2] NVARCHAR(MAX) NULL,
        [referenz_bestell_nr] NVARCHAR(MAX) NULL,
        [referenz_dokument_nr] NVARCHAR(MAX) NULL,
        [referenz_kunden_nr] NVARCHAR(MAX) NULL,
        [row_version] NVARCHAR(MAX) NULL,
        [shipment_nr] NVARCHAR(MAX) NULL,
        [status] INT NULL,
        [status_text] NVARCHAR(MAX) NULL,
        [user_id] UNIQUEIDENTIFIER NULL,
        [versandkosten_ist] DECIMAL(18,2) NULL,
        [versandkosten_soll] DECIMAL(18,2) NULL,
        [versand_service_id] INT NULL,
        [versendet_am] DATETIME2 NULL,
        [wunschnachbar] NVARCHAR(MAX) NULL,
        [zusatzversicherung_betrag] DECIMAL(18,2) NULL,
        [zusatzversicherung_waehrung] NVARCHAR(MAX) NULL);
GO
-- ShipmentDokument
IF OBJECT_ID(N'dbo.shipment_dokumente', N'U') IS NULL
    CREATE TABLE dbo.[shipment_dokumente] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [dokument_id] INT NULL,
        [shipment_id] INT NULL);
GO
-- ShipmentPosition
IF OBJECT_ID(N'dbo.shipment_positionen', N'U') IS NULL
    CREATE TABLE dbo.[shipment_positionen] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [artikel_nr] NVARCHAR(MAX) NULL,
        [bezeichnung] NVARCHAR(MAX) NULL,
        [breite_cm] DECIMAL(18,2) NULL,
        [einzelgewicht_kg] DECIMAL(18,2) NULL,
        [einzelpreis_netto] DECIMAL(18,2) NULL,
        [gesamtgewicht_kg] INT NULL,
        [hoehe_cm] DECIMAL(18,2) NULL,
        [hs_code] NVARCHAR(MAX) NULL,
        [laenge_cm] DECIMAL(18,2) NULL,
        [menge_gepackt] INT NULL,
        [menge_gesamt] INT NULL,
        [produkt_id] INT NULL,
        [shipment_id] INT NULL,
        [ursprungsland] NVARCHAR(MAX) NULL,
        [ist_versand_relevant] BIT NULL);
GO
-- Paket
IF OBJECT_ID(N'dbo.pakete', N'U') IS NULL
    CREATE TABLE dbo.[pakete] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [shipment_id] INT NULL,
        [paket_nr] INT NULL,
        [verpackungsvorlage_id] INT NULL,
        [gewicht_kg] DECIMAL(18,2) NULL,
        [laenge_cm] DECIMAL(18,2) NULL,
        [breite_cm] DECIMAL(18,2) NULL,
        [hoehe_cm] DECIMAL(18,2) NULL,
        [tracking_nummer] NVARCHAR(MAX) NULL,
        [tracking_url] NVARCHAR(MAX) NULL,
        [label_pdf_pfad] NVARCHAR(MAX) NULL,
        [label_erstellt_am] DATETIME2 NULL,
        [label_storniert] BIT NULL,
        [label_storniert_am] DATETIME2 NULL,
        [label_storniert_grund] NVARCHAR(MAX) NULL,
        [status] INT NULL,
        [ist_retourenlabel] BIT NULL,
        [carrier_referenz] NVARCHAR(MAX) NULL);
GO
-- PaketPosition
IF OBJECT_ID(N'dbo.paket_positionen', N'U') IS NULL
    CREATE TABLE dbo.[paket_positionen] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [paket_id] INT NULL,
        [shipment_position_id] INT NULL,
        [menge] INT NULL);
GO
-- ShipmentStatusHistorie
IF OBJECT_ID(N'dbo.shipment_status_historie', N'U') IS NULL
    CREATE TABLE dbo.[shipment_status_historie] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [benutzer_id] UNIQUEIDENTIFIER NULL,
        [shipment_id] INT NULL,
        [zeitstempel] DATETIME2 NULL,
        [aktion] NVARCHAR(MAX) NULL);
GO
-- ShipmentZolldaten
IF OBJECT_ID(N'dbo.shipment_zolldaten', N'U') IS NULL
    CREATE TABLE dbo.[shipment_zolldaten] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [shipment_id] INT NULL,
        [versandgrund] NVARCHAR(MAX) NULL,
        [gesamtwert] DECIMAL(18,2) NULL,
        [waehrung] NVARCHAR(MAX) NULL,
        [eori_absender] NVARCHAR(MAX) NULL,
        [eori_empfaenger] NVARCHAR(MAX) NULL,
        [ust_id_absender] NVARCHAR(MAX) NULL,
        [ust_id_empfaenger] NVARCHAR(MAX) NULL,
        [ioss_nummer] NVARCHAR(MAX) NULL,
        [incoterm] NVARCHAR(MAX) NULL,
        [ausfuhranmeldung_nr] NVARCHAR(MAX) NULL,
        [ist_ausfuhrlieferung] BIT NULL,
        [bewilligungsnummer] NVARCHAR(MAX) NULL,
        [attest_nummer] NVARCHAR(MAX) NULL,
        [ursprungszollamt] NVARCHAR(MAX) NULL);
GO
-- RetourShipment
IF OBJECT_ID(N'dbo.retour_shipments', N'U') IS NULL
    CREATE TABLE dbo.[retour_shipments] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [firma_id] INT NULL,
        [original_shipment_id] INT NULL,
        [retour_nr] NVARCHAR(MAX) NULL,
        [status] INT NULL,
        [empfaenger_name] NVARCHAR(MAX) NULL,
        [empfaenger_strasse] NVARCHAR(MAX) NULL,
        [empfaenger_plz] NVARCHAR(MAX) NULL,
        [empfaenger_ort] NVARCHAR(MAX) NULL,
        [empfaenger_land_code] NVARCHAR(MAX) NULL,
        [tracking_nummer] NVARCHAR(MAX) NULL,
        [label_pdf_bytes] VARBINARY(MAX) NULL,
        [label_pdf_pfad] NVARCHAR(MAX) NULL,
        [retour_grund] NVARCHAR(MAX) NULL,
        [carrier_id] INT NULL,
        [erstellt_am] DATETIME2 NULL,
        [eingegangen_am] DATETIME2 NULL,
        [qr_code_png] VARBINARY(MAX) NULL,
        [qr_link] NVARCHAR(MAX) NULL,
        [qr_gueltig_bis] DATETIME2 NULL,
        [label_zpl] NVARCHAR(MAX) NULL,
        [internationale_sendungsnummer] NVARCHAR(MAX) NULL);
GO
-- RetourPosition
IF OBJECT_ID(N'dbo.retour_positionen', N'U') IS NULL
    CREATE TABLE dbo.[retour_positionen] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [retour_shipment_id] INT NULL,
        [produkt_id] INT NULL,
        [bezeichnung] NVARCHAR(MAX) NULL,
        [menge] INT NULL,
        [einzelpreis_netto] DECIMAL(18,2) NULL);
GO
-- CarrierTarifEintrag
IF OBJECT_ID(N'dbo.carrier_tarif_eintraege', N'U') IS NULL
    CREATE TABLE dbo.[carrier_tarif_eintraege] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [carrier_id] INT NULL,
        [firma_id] INT NULL,
        [max_breite_cm] DECIMAL(18,2) NULL,
        [max_gewicht_kg] DECIMAL(18,2) NULL,
        [max_gurtmass_cm] DECIMAL(18,2) NULL,
        [max_hoehe_cm] DECIMAL(18,2) NULL,
        [max_laenge_cm] DECIMAL(18,2) NULL,
        [preis] DECIMAL(18,2) NULL,
        [produkt_code] NVARCHAR(MAX) NULL,
        [produkt_name] NVARCHAR(MAX) NULL,
        [sort_order] INT NULL);
GO
-- PickupAuftrag
IF OBJECT_ID(N'dbo.pickup_auftraege', N'U') IS NULL
    CREATE TABLE dbo.[pickup_auftraege] (
        [id] INT NOT NULL IDENTITY(1,1) PRIMARY KEY,
        [firma_id] INT NULL,
        [carrier_id] INT NULL,
        [shipment_id] INT NULL,
        [pickup_referenz] NVARCHAR(MAX) NULL,
        [abholort_name] NVARCHAR(MAX) NULL,
        [abholort_str] NVARCHAR(MAX) NULL,
        [abholort_plz] NVARCHAR(MAX) NULL,
        [abholort_ort] NVARCHAR(MAX) NULL,
        [abholdatum] DATETIME2 NULL,
        [gesamtgewicht_g] INT NULL,
        [kommentar] NVARCHAR(MAX) NULL,
        [ansprechpartner] NVARCHAR(MAX) NULL,
        [telefon] NVARCHAR(MAX) NULL,
        [email] NVARCHAR(MAX) NULL,
        [anzahl_pakete] INT NULL,
        [status] NVARCHAR(MAX) NULL,
        [erstellt_am] DATETIME2 NULL,
        [geaendert_am] DATETIME2 NULL);
