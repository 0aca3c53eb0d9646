/*
 * Ways a goods return is settled, implicitly numbered from 0 to 4.
 */
namespace BribeRio.SharedModels.Enums;

public enum RueckgabeAbwicklung
{
    Erstattung,
    Verrechnung,
    Kundenguthaben,
    ErsatzlieferungOhnePreisunterschied,
    AustauschMitPreisunterschied
}
