/*
 * Plain data classes for a drop-off point: weekly opening hours use a .NET weekday and times of
 * day, while closures have optional start and end timestamps and an optional reason.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Versand
{
    public class DropOffOeffnungszeit
    {
        /// <summary>
        /// .NET-Konvention: Sonntag = 0 … Samstag = 6.
        /// </summary>
        public DayOfWeek Wochentag { get; set; }
        public TimeSpan Von { get; set; }
        public TimeSpan Bis { get; set; }
    }

    public class DropOffSchliesszeit
    {
        public DateTime? Von { get; set; }
        public DateTime? Bis { get; set; }
        public string? Grund { get; set; }
    }
}
