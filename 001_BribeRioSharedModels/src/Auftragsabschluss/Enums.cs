/*
 * Status enums for order completion and for its billing and shipping tracks; values step by 10,
 * and each ends on 90 for its final state.
 */
namespace BribeRio.SharedModels.Auftragsabschluss;

public enum AuftragsabschlussStatus { PruefungOffen = 10, KlaerungErforderlich = 20, Freigegeben = 30, VollstaendigAbgeschlossen = 90 }
public enum AuftragsabschlussAbrechnungsstatus { NichtGeprueft = 10, NichtErforderlich = 20, BereitZurAbrechnung = 30, Weitergegeben = 40, SpaeterAbgerechnet = 90 }
public enum AuftragsabschlussVersandstatus { NichtGeprueft = 10, NichtErforderlich = 20, BereitZumVersand = 30, AnVersandUebergeben = 40, Versandt = 90 }
