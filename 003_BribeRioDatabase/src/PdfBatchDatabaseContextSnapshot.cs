using System;

namespace BribeRio.Database;

/// <summary>Momentaufnahme des Datenbank-Kontexts eines PDF-Stapellaufs.</summary>
public sealed record PdfBatchDatabaseContextSnapshot(
    string ProviderTag,
    string ServerOrHost,
    string DatabaseOrProject,
    int FirmenModelId,
    int BenutzerFirmaId,
    Guid UserId,
    Guid? AuthenticatedUserId,
    IBribeRioPdfBatchRepository Repository);
