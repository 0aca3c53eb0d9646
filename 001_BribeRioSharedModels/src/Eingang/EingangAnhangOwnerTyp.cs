namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Woran ein Anhang an einem Eingang hängt — am Vorgang oder an einer Position.
    /// Polymorphe Referenz, daher zusätzliche CHECK-Bedingung im DbContext.
    /// </summary>
    public enum EingangAnhangOwnerTyp
    {
        /// <summary>
        /// Values are spaced by 10 so new owner kinds can sit between existing ones without
        /// renumbering.
        /// </summary>
        Eingangsvorgang = 0,
        /// <summary>
        /// The owner id is interpreted according to this value, so changing a number silently
        /// points stored attachments at the wrong table.
        /// </summary>
        Eingangsposition = 10
    }

    /// <summary>
    /// Art des angehängten Materials — getrennt vom Geräte- und Zustandsbild.
    /// Dokumente (Lieferschein, sonstiger Nachweis) werden hier mitgegeben, aber im Review
    /// nicht wie Bilder gerendert, sondern als Dokumentliste ausgewiesen.
    /// </summary>
    public enum EingangAnhangTyp
    {
        /// <summary>
        /// Spaced values leave room between kinds; stored numbers must stay fixed once records
        /// exist.
        /// </summary>
        Verpackung = 0,
        Gesamtansicht = 10,
        TypenschildOderSeriennummer = 20,
        Schaden = 30,
        Zubehoer = 40,
        /// <summary>
        /// Dokument, Lieferschein and SonstigerNachweis are the document kinds listed instead of
        /// rendered as images.
        /// </summary>
        Dokument = 50,
        Lieferschein = 60,
        SonstigerNachweis = 90
    }
}
