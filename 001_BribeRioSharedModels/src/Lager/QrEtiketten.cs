namespace BribeRio.SharedModels.Lager;

/// <summary>Zustand einer einzelnen QR-Einzelstück-Kennung.</summary>
public enum QrEtikettZustand
{
    Neu = 0,           // angelegt, noch nicht gedruckt/zugeordnet
    Gedruckt = 1,      // als Etikett ausgegeben
    Zugeordnet = 2,    // an einen Artikel angehängt
    Ersetzt = 3,       // durch eine neue Kennung ersetzt
    Deaktiviert = 4    // bewusst stillgelegt
}

/// <summary>Druck-Layout für QR-Etiketten.</summary>
public enum QrDruckLayout
{
    /// <summary>Etikettendrucker.</summary>
    Etikettendrucker = 0,
    /// <summary>A4-Bogen: mehrere Etiketten auf einer Seite.</summary>
    A4Bogen = 1
}

/// <summary>Filter der Kennungsliste.</summary>
public enum QrEtikettFilter
{
    /// <summary>
    /// Filter numbers do not match QrEtikettZustand: Gedruckt is 2 here but 1 there, and Inaktiv
    /// has no same-named state.
    /// </summary>
    Alle = 0,
    Ungedruckt = 1,
    Gedruckt = 2,
    Zugeordnet = 3,
    Inaktiv = 4
}
