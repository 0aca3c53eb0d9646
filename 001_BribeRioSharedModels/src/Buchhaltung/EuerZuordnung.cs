namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>Was eine Belegreferenz aus Sicht der Kernformel tut.</summary>
    public enum ZuordnungsWirkung
    {
        /// <summary>Rechnen — der Bezug ist da, der Vorgang steht daneben.</summary>
        Rechnen = 0,
        /// <summary>Nicht rechnen, aber melden — der Bezug ist nachweisbar falsch.</summary>
        OhneBezug = 1,
        /// <summary>Weder rechnen noch melden (z. B. Ausbuchung).</summary>
        KeinEreignis = 2
    }

    /// <summary>Befund je Zuordnung: Was ist damit zu tun, und wenn gemeldet wird wegen was.</summary>
    public readonly struct ZuordnungsBefund
    {
        /// <summary>
        /// Grund and Bezeichnung default to null, so only the Melde path fills them. Rechnen and
        /// Uebergehen carry neither.
        /// </summary>
        public ZuordnungsBefund(ZuordnungsWirkung wirkung, EuerHinweisGrund? grund = null, string bezeichnung = null)
        {
            Wirkung = wirkung;
            Grund = grund;
            Bezeichnung = bezeichnung;
        }

        public ZuordnungsWirkung Wirkung { get; }

        /// <summary>Nur bei OhneBezug gesetzt.</summary>
        public EuerHinweisGrund? Grund { get; }
        /// <summary>Wichtig für ZahlungAufNichtGerechneterBelegart — der Text muss sagen, welcher.</summary>
        public string Bezeichnung { get; }

        /// <summary>
        /// Always yields OhneBezug. Bezeichnung stays null unless the caller passes a name, such as
        /// the type name for ZahlungAufNichtGerechneterBelegart.
        /// </summary>
        public static ZuordnungsBefund Melde(EuerHinweisGrund grund, string bezeichnung = null)
            => new ZuordnungsBefund(ZuordnungsWirkung.OhneBezug, grund, bezeichnung);

        /// <summary>
        /// Shared default findings, so callers can compare against them instead of building new
        /// ones.
        /// </summary>
        public static readonly ZuordnungsBefund Rechnen = new ZuordnungsBefund(ZuordnungsWirkung.Rechnen);
        public static readonly ZuordnungsBefund Uebergehen = new ZuordnungsBefund(ZuordnungsWirkung.KeinEreignis);
    }
}
