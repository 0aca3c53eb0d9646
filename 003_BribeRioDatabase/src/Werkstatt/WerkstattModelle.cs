namespace BribeRio.SharedModels.Werkstatt;

/// <summary>Ein Werkstattauftrag (Tabelle der Werkstatt) mit Firma, Anleger und Zeitstempeln.</summary>
public class WerkstattAuftrag
{
    public int Id { get; set; }
    public int Firma_Id { get; set; }
    public Guid User_Id { get; set; }
    public DateTime Erstellt_Am { get; set; }
    public DateTime Geaendert_Am { get; set; }
}

/// <summary>Eine Zeitbuchung zu einem Werkstattauftrag.</summary>
public class WerkstattZeit
{
    public int Id { get; set; }
    public int Firma_Id { get; set; }
}

/// <summary>Material zu einem Werkstattauftrag.</summary>
public class WerkstattMaterial
{
    public int Id { get; set; }
    public int Firma_Id { get; set; }
}

/// <summary>Eine Fremdleistung zu einem Werkstattauftrag.</summary>
public class WerkstattFremdleistung
{
    public int Id { get; set; }
    public int Firma_Id { get; set; }
}

/// <summary>Ein Erlös zu einem Werkstattauftrag.</summary>
public class WerkstattErloes
{
    public int Id { get; set; }
    public int Firma_Id { get; set; }
}

/// <summary>Kosten- und Verrechnungssatz je Stunde eines Mitarbeiters ab einem Gültigkeitstag.</summary>
public class MitarbeiterKostensatz
{
    public int Id { get; set; }
    public int Firma_Id { get; set; }
    public int Mitarbeiter_Id { get; set; }
    public DateTime Gueltig_Ab { get; set; }
    public decimal Kostensatz_Stunde { get; set; }
    public decimal Verrechnungssatz_Stunde { get; set; }
    public string? Notiz { get; set; }
}
