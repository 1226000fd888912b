/*
 * Plain data holder for a staff member at one school, with optional links to an account,
 * department, academic year, grade and employment type.
 */
using System;

namespace ZalsaRen.Library.Models
{
    public class Employee
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        /// <summary>The employee's account/membership. Nullable — school-specific.</summary>
        public long? UserSchoolId { get; set; }

        /// <summary>Nullable — school-specific.</summary>
        public long? DepartmentId { get; set; }

        /// <summary>Nullable — school-specific FK to academic year.</summary>
        public long? AcademicYearId { get; set; }

        /// <summary>Nullable — school-specific FK to grade (teacher grade, not class).</summary>
        public long? GradeId { get; set; }

        /// <summary>Nullable — school-specific.</summary>
        public long? EmploymentTypeId { get; set; }

        public DateTime? DateOfRecruitment { get; set; }

        /// <summary>
        /// New instances start active; recruitment date stays null until set.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }
}
