/*
 * A student of a school: code, names, birth details, address, national identifier and photo.
 */
namespace ZalsaRen.Library.Models
{
    public class Student
    {
        public long Id { get; set; }

        public long SchoolId { get; set; }

        public string StudentCode { get; set; } = string.Empty;

        public string FirstName { get; set; } = string.Empty;

        /// <summary>
        /// LastName is nullable while FirstName defaults to empty, so FullName must cope with a
        /// missing last name.
        /// </summary>
        public string? LastName { get; set; }

        public string Gender { get; set; } = string.Empty;

        public DateTime? DateOfBirth { get; set; }

        public string? PlaceOfBirth { get; set; }

        public string? Address { get; set; }

        public string? GovUniqueIdentifier { get; set; }

        public string? ImageUrl { get; set; }

        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Built from the two names through PersonName.Full on each read; with no setter it is
        /// never stored, and a name change shows at once.
        /// </summary>
        public string FullName => PersonName.Full(FirstName, LastName);
    }
}
