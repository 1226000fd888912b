/*
 * Plain data holder for one school academic year: its name, start and end dates, and two flags,
 * IsRegistered and IsCurrent.
 */
using System;

namespace ZalsaRen.Library.Models
{
    public class AcademicYear
    {
        public long Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public DateTime YearStart { get; set; }

        public DateTime YearEnd { get; set; }

        public bool IsRegistered { get; set; }

        /// <summary>
        /// True when this is the school's current year.
        /// </summary>
        public bool IsCurrent { get; set; }
    }
}
