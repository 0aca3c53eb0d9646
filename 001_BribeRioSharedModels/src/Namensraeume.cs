// Namensräume, die Dateien mit "using" einbinden, aus denen sie aber (noch) keinen Typ brauchen.
// Ohne eine Deklaration wäre jedes dieser "using" ein Fehler (CS0234).

namespace BribeRio.Kern { }
namespace BribeRio.SharedModels.Bundle.Buchhaltung { }
namespace BribeRio.SharedModels.Common { }
namespace BribeRio.SharedModels.EInvoicing { }
namespace BribeRio.SharedModels.ERechnung { }
namespace BribeRio.SharedModels.FileCabinet { }
namespace BribeRio.SharedModels.Formulatoren { }
namespace BribeRio.SharedModels.Models { }
namespace BribeRio.SharedModels.SteuerErklaerungDaten { }
namespace BribeRio.SharedModels.TextKatalog { }
namespace BribeRio.SharedModels.Zahlungen { }
