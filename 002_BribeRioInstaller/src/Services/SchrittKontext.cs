namespace BribeRio.Installer.Services;

//Der für den laufenden Ablauf gültige Ort, an den die Dienste melden.
//
//Er liegt im asynchronen Ablaufkontext, statt als Ziel durch jeden Aufruf gereicht zu werden, damit auch tief liegende Dienste wie der Dateitransfer melden können.
public static class SchrittKontext
{
    /// <summary>
    /// AsyncLocal flows into awaited calls and started tasks. A value set inside a child flow does
    /// not leak back to the caller.
    /// </summary>
    private static readonly AsyncLocal<ISchrittRueckmeldung?> Wert = new();

    public static ISchrittRueckmeldung? Aktuell => Wert.Value;

    //So lange der zurückgegebene Auftrag lebt, gilt das Ziel für den laufenden Ablauf. Er wird höchstens einmal zurückgenommen.
    public static IDisposable Setzen(ISchrittRueckmeldung rueckmeldung)
    {
        // The previous target is kept so that nested Setzen calls restore the outer target and not
        // null.
        var alt = Wert.Value;
        Wert.Value = rueckmeldung;
        return new Zurueck(alt);
    }

    //Der Transferstand des Dateitransfers, an das laufende Ziel gemeldet, ohne Ziel verworfen.
    public static void Transfer(TransferStand stand) => Wert.Value?.Transfer(stand);

    //Meldet, dass das Netz gerade nicht arbeitet.
    public static void NetzFrei() => Wert.Value?.NetzFrei();

    //Das an den Dateitransfer zu übergebende Ziel, ohne laufendes Ziel null.
    public static IProgress<TransferStand>? TransferMelder()
    {
        var zielwert = Wert.Value;
        // The target is captured when the call is made. A later Setzen does not change the
        // reporter that is handed out.
        return zielwert == null ? null : new Melder(zielwert);
    }

    //Reicht die Transferstände an das Ziel weiter.
    private sealed class Melder(ISchrittRueckmeldung ziel) : IProgress<TransferStand>
    {
        public void Report(TransferStand value) => ziel.Transfer(value);
    }

    //Setzt den vor dem Setzen geltenden Stand zurück, nicht eine Null.
    private sealed class Zurueck(ISchrittRueckmeldung? alt) : IDisposable
    {
        private bool _erledigt;

        public void Dispose()
        {
            // A second Dispose does nothing, so a double dispose cannot overwrite a target set
            // later.
            if (_erledigt) return;
            _erledigt = true;
            Wert.Value = alt;
        }
    }
}
