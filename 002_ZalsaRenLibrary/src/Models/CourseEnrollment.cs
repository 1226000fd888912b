/*
 * Holds one student's mark in one subject and exam for a class and year, plus who entered and
 * approved it and when.
 */
using System;

namespace ZalsaRen.Library.Models
{
    public class CourseEnrollment
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public long AcademicYearId { get; set; }

        public long ClassId { get; set; }

        public long SubjectId { get; set; }

        public long ExamId { get; set; }

        public long StudentId { get; set; }

        /// <summary>
        /// Defaults to 20, so a new enrollment is marked out of 20 unless a total is supplied.
        /// </summary>
        public double TotalMark { get; set; } = 20;

        public double? StudentMark { get; set; }

        /// <summary>
        /// A new enrollment starts as "Pending" with no mark and no entry or approval stamps.
        /// </summary>
        public string MarkStatus { get; set; } = "Pending";

        public long? EnteredBy { get; set; }

        public DateTime? EnteredAt { get; set; }

        public long? ApprovedBy { get; set; }

        public DateTime? ApprovedAt { get; set; }
    }
}
