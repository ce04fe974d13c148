/*
 * Patient data from the report; any value the report lacks stays null. DayOfPeriod counts from the
 * receipt date, so a period start on 1 December and receipt on 8 December give day 8.
 */
using FENVOLOR.BusinessObjects.Enums;
using System;

namespace FENVOLOR.BusinessObjects
{
    public class Patient
    {
        public string ExternalCode { get; set; }
        public string NameLast { get; set; }
        public string NameFirst { get; set; }
        public string Title { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public Sex? Sex { get; set; }
        public bool? IsPregnant { get; set; }
        public int? DaysOfPregnancy { get; set; }
        public int? DayOfPeriod { get; set; }
        public double? Height { get; set; }
        public double? Weight { get; set; }
    }
}
