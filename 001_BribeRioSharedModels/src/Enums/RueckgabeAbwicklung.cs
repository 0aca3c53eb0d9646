/*
 * Ways a return is settled; the implicit values run 0 to 4 in declaration order.
 */
namespace BribeRio.SharedModels.Enums;

public enum RueckgabeAbwicklung
{
    Erstattung,
    Verrechnung,
    Kundenguthaben,
    ErsatzlieferungOhnePreisunterschied,
    AustauschMitPreisunterschied,
}
