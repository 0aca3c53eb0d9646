namespace BribeRio.SharedModels.Services.ERechnung;

/// <summary>
/// Kontaktangaben des Rechnungsstellers für E-Rechnungs-Erzeuger
/// (BT-41/42/43).
///
/// Quelle der Stammdaten ist die Firma. Sind die Felder leer, bleiben sie
/// leer: kein erfundener Platzhalter, der eine Pflichtangabe vortäuscht.
/// Fehlende Angaben liefert <see cref="Fehlend"/>.
/// </summary>
public static class ERechnungVerkaeuferKontakt
{
    /// <summary>
    /// Stelle für BT-41: Name des Ansprechpartners, sonst der Firmenname.
    /// </summary>
    public static string Kontaktstelle(Firma firma)
    {
        if (firma is null)
        {
            // A null company yields empty strings, never null, so Fehlend can test Length
            // directly.
            return "";
        }

        // Either name part alone is enough. With both parts empty, the company name is used.
        var person = ((firma.AnsprechpartnerVorname?.Trim() ?? "") + " " + (firma.AnsprechpartnerNachname?.Trim() ?? "")).Trim();
        return Erster(person, firma.Name);
    }

    /// <summary>
    /// Telefon für BT-42: Ansprechpartner, dann Firmennummern, dann Mobil.
    /// </summary>
    public static string Telefon(Firma firma)
    {
        if (firma is null)
        {
            return "";
        }
        // The first non-blank value wins and is returned trimmed.
        return Erster(firma.AnsprechpartnerTelefon, firma.Telefonnummer, firma.Telefonnumer1, firma.Mobil);
    }

    /// <summary>
    /// Mail für BT-43: Ansprechpartner, dann Firma.
    /// </summary>
    public static string Email(Firma firma)
    {
        if (firma is null)
        {
            return "";
        }
        return Erster(firma.AnsprechpartnerEmail, firma.Email);
    }

    /// <summary>
    /// Elektronische Adresse des Verkäufers: Firma, dann Ansprechpartner.
    /// </summary>
    public static string ElektronischeAdresse(Firma firma)
    {
        if (firma is null)
        {
            return "";
        }

        // The order is the reverse of Email: here the company address takes precedence over the
        // contact person's.
        return Erster(firma.Email, firma.AnsprechpartnerEmail);
    }

    /// <summary>
    /// Fehlende Angaben in der Reihenfolge BR-DE-5, 6 und 7.
    /// Leer, wenn die Firma vollständig ist.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ERechnungVerkaeuferAngabe> Fehlend(Firma firma)
    {
        var fehlend = new System.Collections.Generic.List<ERechnungVerkaeuferAngabe>();
        // The same getters are used, so an entry counts as missing exactly when its getter returns
        // empty. The order follows BR-DE-5, 6 and 7.
        if (Kontaktstelle(firma).Length == 0)
        {
            fehlend.Add(ERechnungVerkaeuferAngabe.Kontaktstelle);
        }
        if (Telefon(firma).Length == 0)
        {
            fehlend.Add(ERechnungVerkaeuferAngabe.Telefon);
        }
        if (Email(firma).Length == 0)
        {
            fehlend.Add(ERechnungVerkaeuferAngabe.Email);
        }
        return fehlend;
    }

    /// <summary>
    /// Regelkennung, unter der die fehlende Angabe gemeldet wird.
    /// </summary>
    public static string RegelId(ERechnungVerkaeuferAngabe angabe) => angabe switch
    {
        ERechnungVerkaeuferAngabe.Kontaktstelle => "BR-DE-5",
        ERechnungVerkaeuferAngabe.Telefon => "BR-DE-6",
        _ => "BR-DE-7",
    };

    /// <summary>Erster Wert, der nach dem Trimmen nicht leer ist.</summary>
    private static string Erster(params string[] werte)
        => System.Linq.Enumerable.Select(werte, w => w?.Trim())
                                  .FirstOrDefault(w => !string.IsNullOrEmpty(w)) ?? "";
}
