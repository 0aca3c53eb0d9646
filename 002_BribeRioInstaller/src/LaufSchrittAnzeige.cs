using System;
using System.ComponentModel;
using System.Windows.Automation;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;

namespace BribeRio.Installer;

/// <summary>
/// <para lang="de">Anzeige eines Schritts beim Ausführen</para>
/// <para lang="en">Display of a step while running</para>
/// </summary>
public sealed class LaufSchrittAnzeige : INotifyPropertyChanged
{
    private readonly Func<DateTime> _uhr;
    private TimeSpan? _dauer;

    /// <summary>
    /// <para lang="de">Legt die Anzeige eines Schritts an</para>
    /// <para lang="en">Creates the display of a step</para>
    /// </summary>
    /// <param name="schritt">
    /// <para lang="de">Der Schritt</para>
    /// <para lang="en">The step</para>
    /// </param>
    /// <param name="uhr">
    /// <para lang="de">Uhr zur Zeitmessung</para>
    /// <para lang="en">Clock for the timing</para>
    /// </param>
    internal LaufSchrittAnzeige(EinrichtungsSchritt schritt, Func<DateTime> uhr)
    {
        Schritt = schritt;
        _uhr = uhr;
        // A step that is already running when the display is created starts its clock here. Any
        // other step keeps Beginn null until it switches to Laeuft, so no time is shown before
        // that.
        if (schritt.Status == EinrichtungsSchrittStatus.Laeuft)
            Beginn = uhr();
        // This subscription ties the display to the step's lifetime. Abmelden must be called when
        // the display is dropped, or the step keeps it alive and keeps raising its events.
        schritt.PropertyChanged += SchrittGeaendert;
    }
    /// <summary>
    /// <para lang="de">Der angezeigte Schritt</para>
    /// <para lang="en">The displayed step</para>
    /// </summary>
    public EinrichtungsSchritt Schritt { get; }

    /// <summary>
    /// <para lang="de">Schritt-Code</para>
    /// <para lang="en">Step code</para>
    /// </summary>
    public string Schluessel => Schritt.Schluessel;

    /// <summary>
    /// <para lang="de">Status des Schritts als Text</para>
    /// <para lang="en">Step state as text</para>
    /// </summary>
    public string Status => Schritt.Status.ToString();
    /// <summary>
    /// <para lang="de">Wann der Schritt begonnen hat</para>
    /// <para lang="en">When the step started</para>
    /// </summary>
    public DateTime? Beginn { get; internal set; }

    /// <summary>
    /// <para lang="de">Wie lange der Schritt gedauert hat</para>
    /// <para lang="en">How long the step took</para>
    /// </summary>
    public TimeSpan? Dauerwert
    {
        get => _dauer;
        internal set
        {
            _dauer = value;
            // Only Dauer is reported, because that text is what the view binds to. Dauerwert
            // itself raises no change.
            Melde(nameof(Dauer));
        }
    }

    /// <summary>
    /// Texts are looked up on every read, so nothing is cached. After a language change the
    /// bindings must be told again, which SpracheGewechselt does.
    /// </summary>
    private static InstallerSprache Sprache => InstallerSprache.Instanz;

    /// <summary>
    /// <para lang="de">Name des Schritts — in der eingestellten Sprache</para>
    /// <para lang="en">Name of the step — in the chosen language</para>
    /// </summary>
    public string Name
    {
        get
        {
            var uebersetzt = Sprache.T("Lauf.Schritt." + Schritt.Schluessel);
            // A result starting with '‹' counts as "no translation for this key", so the step's
            // own title is shown instead.
            return uebersetzt.StartsWith('‹') ? Schritt.Titel : uebersetzt;
        }
    }

    /// <summary>
    /// <para lang="de">Die Deutung der Rückmeldung des Installers zu diesem Schritt, wenn es eine gibt</para>
    /// <para lang="en">The interpretation of the installer's report for this step, when there is one</para>
    /// </summary>
    public SchrittDetail? Deutung => SchrittDetailDeutung.Deute(Schritt);

    /// <summary>
    /// <para lang="de">Ob der Schritt gerade die Dateien kopiert</para>
    /// <para lang="en">Whether the step is copying the files</para>
    /// </summary>
    public bool Kopierphase => Schritt.Status == EinrichtungsSchrittStatus.Laeuft && Schritt.Kopierphase;

    /// <summary>
    /// <para lang="de">Kurztext des Schritts</para>
    /// <para lang="en">Short text of the step</para>
    /// </summary>
    public string Detail
    {
        get
        {
            // A failed step always shows the failure text, even when an interpretation of its
            // report exists.
            if (Schritt.Status == EinrichtungsSchrittStatus.Fehler)
                return Sprache.T("Lauf.Detail.Fehlgeschlagen");
            var deutung = Deutung;
            if (deutung is not null)
                return MainViewModel.Text(deutung.Text);
            // Ohne Deutung zeigt die Liste das Rohe nur, wenn es verständlich ist — in Deutsch
            // sind die Meldungen des Installers deutsch. In einer anderen Sprache wäre das
            // Deutsche nur der Stolperstein, deshalb dort der eigene Hinweis.
            if (string.IsNullOrWhiteSpace(Schritt.Detail))
                return "";
            // The raw installer message is shown only for German. Every other language gets a
            // generic hint while the step runs, and nothing once it has stopped.
            if (Sprache.Sprache == "de")
                return Schritt.Detail;
            return Schritt.Status == EinrichtungsSchrittStatus.Laeuft
                ? Sprache.T("Lauf.Detail.Laeuft")
                : "";
        }
    }

    /// <summary>
    /// <para lang="de">Der unverkürzte Text — im Tooltip sichtbar, in der Liste passt er nicht hinein</para>
    /// <para lang="en">The full text — visible in the tooltip, it does not fit in the list</para>
    /// </summary>
    public string? DetailVoll => string.IsNullOrWhiteSpace(Schritt.Detail) ? null : Schritt.Detail;

    /// <summary>
    /// <para lang="de">Wie lange der Schritt gedauert hat oder noch dauert</para>
    /// <para lang="en">How long the step took or is still taking</para>
    /// </summary>
    public string Dauer
    {
        get
        {
            // A finished step shows the duration measured at its switch to Fertig, not the clock.
            if (Schritt.Status == EinrichtungsSchrittStatus.Fertig && _dauer is { } dauer)
                return MainViewModel.Text(LaufTexte.Dauer(dauer));
            if (Schritt.Status == EinrichtungsSchrittStatus.Laeuft && Beginn is { } beginn)
            {
                // Elapsed time is worked out on every read and never stored. The shown value only
                // advances when something reports Dauer again, such as ZeitMelden.
                var bisher = _uhr() - beginn;
                // Erst ab fünf Sekunden — sonst blinkt die Anzeige bei jedem kurzen Schritt.
                if (bisher >= TimeSpan.FromSeconds(5))
                    return MainViewModel.Text(LaufTexte.Dauer(bisher));
            }
            return "";
        }
    }

    /// <summary>
    /// <para lang="de">Löst die Anzeige der Zeit aus — sie läuft im Takt des Meldens, nicht im Takt des Schritts</para>
    /// <para lang="en">Triggers the display of the time — it runs to the rhythm of the reporting, not of the step</para>
    /// </summary>
    internal void ZeitMelden() => Melde(nameof(Dauer));

    /// <summary>
    /// <para lang="de">Der Text für das Vorlesen — in der eingestellten Sprache</para>
    /// <para lang="en">The text for reading aloud — in the chosen language</para>
    /// </summary>
    public string Vorlesetext
    {
        get
        {
            // The key is built from the enum name, so renaming a status value needs a matching
            // "Lauf.Status." entry.
            var zustand = Sprache.T("Lauf.Status." + Schritt.Status.ToString());
            var detail = Detail;
            // Example: "Copy: running, 40 %" with a detail, or "Copy: running" when Detail is
            // empty.
            return string.IsNullOrEmpty(detail) ? $"{Name}: {zustand}" : $"{Name}: {zustand}, {detail}";
        }
    }

    /// <summary>
    /// Anything that shows the object as text gets the spoken form.
    /// </summary>
    public override string ToString() => Vorlesetext;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal event Action<LaufSchrittAnzeige>? Geaendert;

    private void SchrittGeaendert(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EinrichtungsSchritt.Status))
        {
            var jetzt = _uhr();
            switch (Schritt.Status)
            {
                case EinrichtungsSchrittStatus.Laeuft:
                    Beginn = jetzt;
                    // A step that runs again drops its old duration, so a stale time is never
                    // shown beside a fresh start.
                    _dauer = null;
                    break;
                // A step that finishes without a recorded start gets no duration. Fehler and other
                // states keep whatever _dauer held, and Dauer shows nothing for them.
                case EinrichtungsSchrittStatus.Fertig when Beginn is { } beginn:
                    _dauer = jetzt - beginn;
                    break;
            }
            // Status is reported only for a status change. Detail, Dauer and the spoken text
            // follow below for every property of the step, because they also read Detail and
            // Kopierphase.
            Melde(nameof(Status));
        }
        Melde(nameof(Detail));
        Melde(nameof(DetailVoll));
        Melde(nameof(Dauer));
        Melde(nameof(Kopierphase));
        Melde(nameof(Vorlesetext));
        // Geaendert fires after every change of the step, once the bindings have been told.
        Geaendert?.Invoke(this);
    }

    /// <summary>
    /// <para lang="de">Wird aufgerufen, wenn die Sprache gewechselt wird</para>
    /// <para lang="en">Called when the language is changed</para>
    /// </summary>
    internal void SpracheGewechselt()
    {
        Melde(nameof(Name));
        Melde(nameof(Detail));
        // Dauer is reported because its text is translated. Status is left out because it is the
        // bare enum name.
        Melde(nameof(Dauer));
        Melde(nameof(Vorlesetext));
    }
    /// <summary>
    /// <para lang="de">Meldet die Anzeige vom Modell ab</para>
    /// <para lang="en">Detaches the display from the model</para>
    /// </summary>
    internal void Abmelden() => Schritt.PropertyChanged -= SchrittGeaendert;

    private void Melde(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// <para lang="de">Eine Zeile der Zusammenfassung</para>
/// <para lang="en">A line of the summary</para>
/// </summary>
public sealed record ZusammenfassungsZeile(string Name, string Wert)
{
    /// <summary>
    /// <para lang="de">Die Zeile, wie sie vorgelesen wird</para>
    /// <para lang="en">The line, as it is read aloud</para>
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Wert) ? Name : $"{Name}: {Wert}";
}

/// <summary>
/// <para lang="de">Die Art der Anmeldung am Datenspeicher in der Eingabe</para>
/// <para lang="en">The kind of sign-in to the data store in the form</para>
/// </summary>
/// <param name="Wert">
/// <para lang="de">Der Wert, wie der Installer ihn braucht</para>
/// <para lang="en">The value, as the installer wants it</para>
/// </param>
/// <param name="Schluessel">
/// <para lang="de">Der Schlüssel des angezeigten Texts</para>
/// <para lang="en">The key of the displayed text</para>
/// </param>
public sealed record AuthModus(string Wert, string Schluessel)
{
    /// <summary>
    /// <para lang="de">Der angezeigte Text — in der eingestellten Sprache</para>
    /// <para lang="en">The displayed text — in the chosen language</para>
    /// </summary>
    public string Anzeige => InstallerSprache.Instanz.T(Schluessel);

    /// <summary>
    /// Anything that shows the object as text gets the translated label.
    /// </summary>
    public override string ToString() => Anzeige;
}

/// <summary>
/// <para lang="de">Ein Prüfpunkt in der Anzeige, mit seinem Ergebnis</para>
/// <para lang="en">A check in the display, with its result</para>
/// </summary>
/// <param name="Art">
/// <para lang="de">Die Art der Prüfung</para>
/// <para lang="en">The kind of the check</para>
/// </param>
/// <param name="Stufe">
/// <para lang="de">Das Ergebnis</para>
/// <para lang="en">The result</para>
/// </param>
/// <param name="Titel">
/// <para lang="de">Die Überschrift</para>
/// <para lang="en">The heading</para>
/// </param>
/// <param name="Text">
/// <para lang="de">Der erklärende Text</para>
/// <para lang="en">The explaining text</para>
/// </param>
/// <param name="Aktion">
/// <para lang="de">Was der Klick auf den Punkt tut</para>
/// <para lang="en">What the click on the point does</para>
/// </param>
/// <param name="AktionText">
/// <para lang="de">Die Beschriftung der Schaltfläche</para>
/// <para lang="en">The label of the button</para>
/// </param>
public sealed record PruefPunktAnzeige(
    PruefArt Art,
    PruefStufe Stufe,
    string Titel,
    string Text,
    PruefAktion Aktion,
    string AktionText)
{
    /// <summary>
    /// <para lang="de">Ist eine Erklärung vorhanden</para>
    /// <para lang="en">Is there an explanation</para>
    /// </summary>
    public bool HatText => !string.IsNullOrWhiteSpace(Text);
    /// <summary>
    /// <para lang="de">Gibt es etwas zu tun</para>
    /// <para lang="en">Is there something to do</para>
    /// </summary>
    public bool HatAktion => Aktion != PruefAktion.Keine;

    /// <summary>
    /// The period separates heading and explanation when both are read aloud; a heading that ends
    /// in a period keeps only its own. Without an explanation only the heading is read.
    /// </summary>
    public override string ToString() => HatText ? $"{Titel.TrimEnd('.')}. {Text}" : Titel;
}

/// <summary>
/// <para lang="de">Feste Adressen, die die Anwenderin aufruft — kein Zugangsdatum, kein Geheimnis</para>
/// <para lang="en">Fixed addresses the user opens — no access data, no secret</para>
/// </summary>
public static class StartAdressen
{
    /// <summary>
    /// <para lang="de">Datenschutzerklärung</para>
    /// <para lang="en">Privacy policy</para>
    /// </summary>
    public const string Datenschutz = "https://briberio.com/datenschutz";

    /// <summary>
    /// <para lang="de">Allgemeine Geschäftsbedingungen</para>
    /// <para lang="en">Terms and conditions</para>
    /// </summary>
    public const string Agb = "https://briberio.com/agb";

    /// <summary>
    /// <para lang="de">Hilfe und Unterstützung</para>
    /// <para lang="en">Help and support</para>
    /// </summary>
    public const string Hilfe = "https://briberio.com/support";

    /// <summary>
    /// <para lang="de">Die Lizenzbedingungen des SQL Servers</para>
    /// <para lang="en">The license terms of SQL Server</para>
    /// </summary>
    public const string SqlLizenz =
        "https://www.microsoft.com/content/dam/microsoft/usetm/documents/sql-server/" +
        "sql-server-2025-developer,-express,-evaluation/retail/" +
        "SQL_Server_2025_Developer_Express_and_Evaluation_Edition_English.pdf";

    /// <summary>
    /// <para lang="de">Das Installationsprogramm von SQL Server Express (Microsoft)</para>
    /// <para lang="en">The SQL Server Express installer (Microsoft)</para>
    /// </summary>
    public const string SqlSetup = "https://go.microsoft.com/fwlink/p/?linkid=2216019";

    /// <summary>
    /// <para lang="de">Die .NET-Laufzeiten 10 (Microsoft); dahinter steht die Datei des Pakets</para>
    /// <para lang="en">The .NET 10 runtimes (Microsoft); the package's file follows</para>
    /// </summary>
    public const string DotNetLaufzeit = "https://aka.ms/dotnet/10.0/";

    /// <summary>
    /// <para lang="de">Ordnet einem Namen die Adresse zu — null bei einem unbekannten Namen</para>
    /// <para lang="en">Assigns the address to a name — null for an unknown name</para>
    /// </summary>
    /// <param name="name">
    /// <para lang="de">Der Name der Adresse</para>
    /// <para lang="en">The name of the address</para>
    /// </param>
    public static string? Fuer(string name) => name switch
    {
        nameof(Datenschutz) => Datenschutz,
        nameof(Agb) => Agb,
        nameof(Hilfe) => Hilfe,
        nameof(SqlLizenz) => SqlLizenz,
        _ => null
    };
}

/// <summary>
/// <para lang="de">Eine Rückmeldung im Kopf der Anzeige</para>
/// <para lang="en">A report at the head of the display</para>
/// </summary>
public sealed class Rueckmeldung : INotifyPropertyChanged
{
    /// <summary>
    /// Until Zeigen is called, the heading is empty and there is no accompanying text.
    /// </summary>
    private Func<InstallerSprache, string> _titel = _ => "";
    private Func<InstallerSprache, string>? _text;
    private AnzeigeArt _art = AnzeigeArt.Info;
    private bool _sichtbar;
    private string _details = "";
    private bool _detailsOffen;

    /// <summary>
    /// <para lang="de">Ob die Rückmeldung angezeigt wird</para>
    /// <para lang="en">Whether the report is displayed</para>
    /// </summary>
    public bool Sichtbar
    {
        get => _sichtbar;
        private set
        {
            if (_sichtbar != value)
            {
                _sichtbar = value;
                Melde(nameof(Sichtbar));
            }
        }
    }

    /// <summary>
    /// <para lang="de">Die Art der Anzeige</para>
    /// <para lang="en">The kind of the display</para>
    /// </summary>
    public AnzeigeArt Art
    {
        get => _art;
        private set
        {
            if (_art != value)
            {
                _art = value;
                Melde(nameof(Art));
                // Ansage is derived from Art, so it is reported together with it. A switch to
                // Fehler must be announced as assertive.
                Melde(nameof(Ansage));
            }
        }
    }

    /// <summary>
    /// <para lang="de">Die Überschrift — in der eingestellten Sprache</para>
    /// <para lang="en">The heading — in the chosen language</para>
    /// </summary>
    public string Titel => _titel(InstallerSprache.Instanz);

    /// <summary>
    /// <para lang="de">Der Begleittext — in der eingestellten Sprache</para>
    /// <para lang="en">The accompanying text — in the chosen language</para>
    /// </summary>
    public string Text => _text?.Invoke(InstallerSprache.Instanz) ?? "";
    /// <summary>
    /// <para lang="de">Ob ein Begleittext vorhanden ist</para>
    /// <para lang="en">Whether there is an accompanying text</para>
    /// </summary>
    public bool HatText => _text is not null && !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// <para lang="de">Details zur Rückmeldung</para>
    /// <para lang="en">Details on the report</para>
    /// </summary>
    public string Details
    {
        get => _details;
        private set
        {
            if (_details != value)
            {
                // The setter is only reached with a non-null value from Zeigen, and the fallback
                // keeps HatDetails free of null.
                _details = value ?? "";
                Melde(nameof(Details));
                Melde(nameof(HatDetails));
            }
        }
    }
    /// <summary>
    /// <para lang="de">Ob Details vorhanden sind</para>
    /// <para lang="en">Whether details are available</para>
    /// </summary>
    public bool HatDetails => !string.IsNullOrWhiteSpace(_details);

    /// <summary>
    /// <para lang="de">Ob die Details aufgeklappt sind</para>
    /// <para lang="en">Whether the details are expanded</para>
    /// </summary>
    public bool DetailsOffen
    {
        get => _detailsOffen;
        set
        {
            if (_detailsOffen != value)
            {
                _detailsOffen = value;
                Melde(nameof(DetailsOffen));
            }
        }
    }

    /// <summary>
    /// <para lang="de">Wie das Vorlesen die Rückmeldung ansagt — Fehler hochpriorisiert</para>
    /// <para lang="en">How the reading announces the report — errors with high priority</para>
    /// </summary>
    public AutomationLiveSetting Ansage =>
        _art == AnzeigeArt.Fehler ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite;

    /// <summary>
    /// <para lang="de">Zeigt eine Rückmeldung an — der übergebene Text wird in jeder Sprache neu aufgelöst</para>
    /// <para lang="en">Shows a report — the given text is re-resolved in every language</para>
    /// </summary>
    public void Zeigen(
        AnzeigeArt art,
        Func<InstallerSprache, string> titel,
        Func<InstallerSprache, string>? text = null,
        string? details = null)
    {
        // Both delegates are stored before any notification, so every getter read while the events
        // run already sees the new report.
        _titel = titel;
        _text = text;
        // Art and Details report only when their value differs. SpracheGewechselt below covers
        // heading and text, which raise nothing themselves.
        Art = art;
        Details = details ?? "";
        // Each new report starts with its details collapsed, even if the previous one was open.
        DetailsOffen = false;
        Sichtbar = true;
        // Reporting heading, text and HatText here is needed because replacing _titel and _text
        // raises no change of its own.
        SpracheGewechselt();
    }

    /// <summary>
    /// <para lang="de">Zeigt eine Rückmeldung mit Schlüsseln aus dem Sprachvorrat an</para>
    /// <para lang="en">Shows a report with keys from the language set</para>
    /// </summary>
    public void Zeigen(
        AnzeigeArt art,
        string titelSchluessel,
        string? textSchluessel = null,
        string? details = null,
        params object[] textWerte)
        => Zeigen(
            art,
            s => s.T(titelSchluessel),
            textSchluessel is null ? null : s => s.F(textSchluessel, textWerte),
            details);
    /// <summary>
    /// <para lang="de">Blendet die Rückmeldung aus</para>
    /// <para lang="en">Hides the report</para>
    /// </summary>
    public void Ausblenden()
    {
        // Only visibility and expansion change. Heading, text and details stay in place until the
        // next Zeigen replaces them.
        Sichtbar = false;
        DetailsOffen = false;
    }

    /// <summary>
    /// <para lang="de">Wird aufgerufen, wenn die Sprache gewechselt wird</para>
    /// <para lang="en">Called when the language is changed</para>
    /// </summary>
    public void SpracheGewechselt()
    {
        Melde(nameof(Titel));
        Melde(nameof(Text));
        Melde(nameof(HatText));
    }

    /// <summary>
    /// Heading and text are joined with a space for reading aloud. Without text only the heading is
    /// read.
    /// </summary>
    public override string ToString() => HatText ? $"{Titel} {Text}" : Titel;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Melde(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
