namespace BribeRio.SharedModels.Versand;

// Anfragen und Ergebnisse der Adapter-Verträge (ICarrierAdapter, IDropOffAdapter, IPickupAdapter).
// Ihre Felder legt der jeweilige Adapter fest; das Modul selbst liest keine davon.

public class LabelRequest { }
public class LabelResult { }
public class RateRequest { }
public class RateResult { }
public class StornoResult { }
public class DropOffSucheRequest { }
public class DropOffSucheResult { }
public class PickupRequest { }
public class PickupResult { }
