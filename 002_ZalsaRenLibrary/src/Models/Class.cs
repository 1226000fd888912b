/*
 * Plain data holder for a school class, tied to a school and an option, with an optional link to
 * the class its students move into next.
 */
using System;
using System.Linq;

namespace ZalsaRen.Library.Models
{
    public class Class
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long OptionId { get; set; }

        public string ClassCode { get; set; } = string.Empty;

        public string ClassName { get; set; } = string.Empty;

        /// <summary>The class to be promoted into. Nullable because school-specific.</summary>
        public long? NextClassId { get; set; }

        /// <summary>
        /// New instances start active unless the loader or caller sets the flag to false.
        /// </summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Display label composed from the class code and the class name by
        /// <see cref="ClassLabel"/>, the single composer of that label.
        /// </summary>
        public string ClassDisplay => ClassLabel.Format(ClassCode, ClassName);
    }
}
